// Stand-in for the game's mod loading API: only what the mod calls, plus what the example and
// tests need to play the game's part. Not the game's code.
using System.Collections.Generic;
using Mafi;
using Mafi.Collections;

namespace Mafi.Core.Mods
{
    public sealed class ModManifest
    {
    }

    public abstract class DataOnlyMod
    {
        protected DataOnlyMod(ModManifest manifest)
        {
        }

        public ModJsonConfig JsonConfig { get; } = new ModJsonConfig();

        public abstract void RegisterPrototypes(ProtoRegistrator registrator);

        public virtual void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues)
        {
        }
    }

    /// <summary>
    /// The mod's config, kept in memory.
    /// </summary>
    public sealed class ModJsonConfig
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        public string GetString(string key, string defaultValue) =>
            m_values.TryGetValue(key, out string value) ? value : defaultValue;

        public bool TrySetValue(string key, string value, out string error)
        {
            m_values[key] = value;
            error = null;
            return true;
        }
    }

    public interface IModData
    {
        void RegisterData(ProtoRegistrator registrator);
    }

    public sealed class ProtoRegistrator
    {
        public void RegisterData<T>() where T : IModData, new()
        {
            new T().RegisterData(this);
        }
    }
}
