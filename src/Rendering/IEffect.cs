using System.Collections.Generic;

namespace Rendering
{
    /// <summary>
    /// A shader effect with named parameters and techniques.
    /// </summary>
    public interface IEffect
    {
        IDictionary<string, IEffectParameter> Parameters { get; }
        IDictionary<string, object> Techniques { get; }
        object CurrentTechnique { get; set; }
    }

    public interface IEffectParameter
    {
        void SetValue(object value);
    }
}
