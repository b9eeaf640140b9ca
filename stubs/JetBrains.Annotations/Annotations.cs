// Stand-in for the maker's platform library (JetBrains.Annotations): the code annotation attributes this project uses.
using System;

namespace JetBrains.Annotations
{
  [AttributeUsage(AttributeTargets.All)] public class NotNullAttribute : Attribute { }
  [AttributeUsage(AttributeTargets.All)] public sealed class CanBeNullAttribute : Attribute { }
  [AttributeUsage(AttributeTargets.All)] public sealed class ItemNotNullAttribute : Attribute { }
  [AttributeUsage(AttributeTargets.All)] public sealed class PureAttribute : Attribute { }
  [AttributeUsage(AttributeTargets.All)] public sealed class MustUseReturnValueAttribute : Attribute { }
}

// Files that import both System.Diagnostics.CodeAnalysis and JetBrains.Annotations write [NotNull] on methods;
// a type in the global namespace is found before either import, so [NotNull] always means this one.
public sealed class NotNullAttribute : JetBrains.Annotations.NotNullAttribute { }
