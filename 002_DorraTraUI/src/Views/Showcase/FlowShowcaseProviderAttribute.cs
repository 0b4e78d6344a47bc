using System;

namespace DorraTra.UI.Views.Showcase
{
    /// <summary>
    /// 이 어셈블리가 제공하는 쇼케이스 확장 형식을 알리는 어셈블리 특성.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class FlowShowcaseProviderAttribute : Attribute
    {
        /// <summary>
        /// AllowMultiple lets a single assembly declare several provider types, one attribute for
        /// each type.
        /// </summary>
        public FlowShowcaseProviderAttribute(Type providerType) => ProviderType = providerType;
        public Type ProviderType { get; }
    }

}
