/*
 * Pairs a metadata type token with the assembly id of its module. Because it is a record, two
 * pairs are equal only when both fields match, which suits use as a lookup key. Deconstruct lets
 * the pair be split into its two parts.
 */
using System;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;

namespace Mono.Debugging.Win32
{
    public record TypeModuleTokenPair : IEquatable<TypeModuleTokenPair>
    {
        private readonly MetadataToken typeToken;
        private readonly AssemblyId moduleToken;

        /// <summary>
        /// Both values are stored as given, with no checks; init accessors allow copies made with
        /// with-expressions to change either one.
        /// </summary>
        public TypeModuleTokenPair(MetadataToken TypeToken, AssemblyId ModuleToken)
        {
            typeToken = TypeToken;
            moduleToken = ModuleToken;
        }

        public MetadataToken TypeToken
        {
            get => typeToken;
            init => typeToken = value;
        }

        public AssemblyId ModuleToken
        {
            get => moduleToken;
            init => moduleToken = value;
        }

        public void Deconstruct(out MetadataToken TypeToken, out AssemblyId ModuleToken)
        {
            TypeToken = this.TypeToken;
            ModuleToken = this.ModuleToken;
        }
    }
}
