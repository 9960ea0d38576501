// Stand-in für die Java-Typen von Xamarin.Android (Java.Lang.Object, Java.Lang.Class, Java.IO.File),
// soweit WelnoZa sie aufruft. Kein Java dahinter: es sind einfache .NET-Objekte.
namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public sealed class Class : Object
    {
        internal Class(Type typ)
        {
            Typ = typ;
        }

        internal Type Typ { get; }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string pfad)
        {
            AbsolutePath = Path.GetFullPath(pfad);
        }

        public string AbsolutePath { get; }
    }
}
