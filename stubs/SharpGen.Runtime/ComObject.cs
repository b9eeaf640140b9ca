// Stand-in for SharpGen.Runtime (ComObject/IUnknown): the real package's ComObject calls native QueryInterface through
// a vtable and cannot serve managed stand-in objects, so here QueryInterface on a managed object is a cast.
using System;

namespace SharpGen.Runtime
{
  public interface IUnknown
  {
    T QueryInterface<T>() where T : class => (T)(object)this;
  }

  public class ComObject : IUnknown, IDisposable
  {
    public T QueryInterface<T>() where T : class => (T)(object)this;
    public virtual void Dispose() { }
  }
}
