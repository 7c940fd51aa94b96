using System;
using System.Reflection;

namespace PelvaRex
{
    internal class Utils
    {
        /// <summary>
        /// This copies by reflection, field by field. The type needs a parameterless constructor
        /// (arrays aside, which must have one dimension), and a cyclic reference recurses without
        /// end.
        /// </summary>
        public static T DeepCopy<T>(T obj)
        {
            if (obj == null) return obj;
            // Strings, primitives and enums are returned as they are, because they need no
            // separate copy; a struct's fields are copied like a class's.
            if (obj is string || obj.GetType().IsPrimitive || obj.GetType().IsEnum) return obj;

            // An array has no parameterless constructor: its clone gets a copy of each element.
            if (obj is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < array.Length; i++) copy.SetValue(DeepCopy(array.GetValue(i)), i);
                return (T)(object)copy;
            }

            object retval = Activator.CreateInstance(obj.GetType());
            // Only instance fields: static ones are shared state, and const or readonly ones can
            // not be set.
            FieldInfo[] fields = obj.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var field in fields)
            {
                field.SetValue(retval, DeepCopy(field.GetValue(obj)));
            }
            return (T)retval;
        }
    }
}
