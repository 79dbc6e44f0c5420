/*
 * Deep-copies an object by writing it with BinaryFormatter to a memory stream and reading it back,
 * so source and every object it references must be serialisable.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace EvteNex.DiffusionCore.ExtensionMethods
{
    public static class ObjectCloning
    {
        // Deep clone
        public static T DeepClone<T>(this T source)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
