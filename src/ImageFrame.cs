using System;
using System.Drawing;
using Rendering;

namespace ScrollZoomWindow
{
    //ImageFrameインタフェース
    public interface ImageFrame : IDisposable
    {
        /// <summary>
        /// ImageFrame更新
        /// </summary>
        /// <param name="bmp">画像</param>
        void UpdateContent(Bitmap bmp);

        /// <summary>
        /// ImageFrame描画
        /// </summary>
        /// <param name="renderer">IRenderer</param>
        /// <param name="effect">IEffect</param>
        /// <param name="x">描画x座標</param>
        /// <param name="y">描画y座標</param>
        /// <param name="angle">回転方向</param>
        /// <param name="sx">水平スケール</param>
        /// <param name="sy">垂直スケール</param>
        void Render(IRenderer renderer, IEffect effect, float x, float y, float angle, float sx, float sy);

        /// <summary>
        /// ImageFrame描画(エフェクトなし)
        /// </summary>
        /// <param name="renderer">IRenderer</param>
        /// <param name="x">描画x座標</param>
        /// <param name="y">描画y座標</param>
        /// <param name="angle">回転方向</param>
        /// <param name="sx">水平スケール</param>
        /// <param name="sy">垂直スケール</param>
        void Render(IRenderer renderer, float x, float y, float angle, float sx, float sy);

        /// <summary>
        /// 画像サイズ
        /// </summary>
        System.Drawing.Size Size { get; }
    }
}
