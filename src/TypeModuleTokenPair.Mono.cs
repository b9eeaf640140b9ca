using System;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;

namespace Mono.Debugging.Win32
{
    /// <summary>
    /// Record equality compares both the type token and the module, so the same token from two
    /// different modules gives two distinct keys.
    /// </summary>
    public record TypeModuleTokenPair : IEquatable<TypeModuleTokenPair>
    {
        private readonly MetadataToken tokenType;
        private readonly AssemblyId tokenModule;

        public TypeModuleTokenPair(MetadataToken TypeToken, AssemblyId ModuleToken)
        {
            tokenType = TypeToken;
            tokenModule = ModuleToken;
        }

        public MetadataToken TypeToken
        {
            get => tokenType;
            init => tokenType = value;
        }

        public AssemblyId ModuleToken
        {
            get => tokenModule;
            init => tokenModule = value;
        }

        public void Deconstruct(out MetadataToken TypeToken, out AssemblyId ModuleToken)
        {
            TypeToken = this.TypeToken;
            ModuleToken = this.ModuleToken;
        }
    }
}
