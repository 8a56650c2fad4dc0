using System.Reflection;
using System.Text;

namespace Solrivio.Game
{
    // The layers are read through their public static calls, and this is the
    // one place that does it, by reflection: a layer renamed or re-signed
    // underneath surfaces as "not in this build", an error to send back,
    // never an exception.
    public static class AnimShotLayers
    {
        // A layer type's full name: the layers are all in this namespace.
        public const string Namespace = "Solrivio.Game.";

        // The layer's class, or null if the build has none by that name.
        public static System.Type Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return typeof(AnimShotRunner).Assembly.GetType(Namespace + name, false);
        }

        // Calls the public static `method` on `type` with `args`, writing its
        // return value (null for a void call) to `result`. false with `error`
        // set when the type or the method is missing or the call throws; the
        // failure is prose and carries whatever the callee threw.
        public static bool TryInvoke(string type, string method, object[] args, out object result, out string error)
        {
            result = null;
            error = null;
            System.Type t = Find(type);
            if (t == null)
            {
                error = type + " is not in this build";
                return false;
            }
            object[] callArgs = args ?? new object[0];
            var types = new System.Type[callArgs.Length];
            var names = new StringBuilder();
            for (int i = 0; i < callArgs.Length; i++)
            {
                types[i] = callArgs[i] != null ? callArgs[i].GetType() : typeof(object);
                names.Append(i == 0 ? "" : ", ").Append(types[i].Name);
            }
            MethodInfo info = t.GetMethod(method,
                BindingFlags.Public | BindingFlags.Static, null, types, null);
            if (info == null)
            {
                error = type + "." + method + "(" + names + ") is not in this build";
                return false;
            }
            try
            {
                result = info.Invoke(null, callArgs);
            }
            catch (TargetInvocationException e)
            {
                error = type + "." + method + " threw: "
                    + (e.InnerException != null ? e.InnerException.Message : e.Message);
                return false;
            }
            return true;
        }

        // A named public float off an instance, a field or a property.
        public static bool TryFloat(object obj, string member, out float value, out string error)
        {
            value = 0;
            error = null;
            if (obj == null)
            {
                error = "nothing to read " + member + " from";
                return false;
            }
            System.Type t = obj.GetType();
            FieldInfo field = t.GetField(member, BindingFlags.Public | BindingFlags.Instance);
            if (field != null && field.FieldType == typeof(float))
            {
                value = (float)field.GetValue(obj);
                return true;
            }
            PropertyInfo prop = t.GetProperty(member, BindingFlags.Public | BindingFlags.Instance);
            if (prop != null && prop.PropertyType == typeof(float) && prop.GetIndexParameters().Length == 0)
            {
                value = (float)prop.GetValue(obj, null);
                return true;
            }
            error = t.Name + " has no float " + member;
            return false;
        }
    }
}
