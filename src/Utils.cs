using System;
using System.Reflection;

namespace PelvaRex
{
    internal class Utils
    {
        /// <summary>
        /// This copies by reflection, field by field. The type needs a parameterless constructor,
        /// and a cyclic reference recurses without end.
        /// </summary>
        public static T DeepCopy<T>(T obj)
        {
            if (obj == null) return obj;
            // Strings and value types are returned as they are, because they need no separate
            // copy.
            if (obj is string || obj.GetType().IsValueType) return obj;

            object retval = Activator.CreateInstance(obj.GetType());
            // Static fields are included, so each copy writes them back onto the shared static
            // state.
            FieldInfo[] fields = obj.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            foreach (var field in fields)
            {
                field.SetValue(retval, DeepCopy(field.GetValue(obj)));
            }
            return (T)retval;
        }
    }
}
