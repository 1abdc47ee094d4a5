// Stand-in for MelonLoader's mod API: the base class whose hooks the loader calls, and the assembly
// attribute that names the mod's type. Game.cs beside it does the loader's and the game's part.
using System;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }

        public virtual void OnUpdate() { }

        public virtual void OnDeinitializeMelon() { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            ModType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type ModType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }
}
