// Stand-in for MonoMod.Utils.DynData: reads and writes an object's fields by name, private ones
// included.
using System.Reflection;

namespace MonoMod.Utils
{
    public class DynData<T> where T : class
    {
        private readonly T obj;

        public DynData(T obj)
        {
            this.obj = obj;
        }

        private static FieldInfo Field(string name)
        {
            return typeof(T).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        public V Get<V>(string name)
        {
            return (V)Field(name).GetValue(obj);
        }

        public void Set(string name, object value)
        {
            Field(name).SetValue(obj, value);
        }
    }
}
