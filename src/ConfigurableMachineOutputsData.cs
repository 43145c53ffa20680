using Mafi.Core.Mods;

namespace ConfigurableMachineOutputs
{
    /// <summary>
    /// Registration-only data type. The mod does not ship or replace vanilla
    /// prototypes.
    /// </summary>
    internal sealed class ConfigurableMachineOutputsData : IModData
    {
        /// <summary>
        /// Only logs; no prototypes are registered here.
        /// </summary>
        public void RegisterData(ProtoRegistrator registrator)
        {
            Mafi.Log.Info("ConfigurableMachineOutputs: data registration reached");
        }
    }
}
