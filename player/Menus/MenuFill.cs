// A menu of a prefab with its parts wired, as the prefab file would hold it: the menu hidden until the game shows it,
// each part it refers to on a child object of that name (blank), and each [Serializable] setting of the menu and
// its parts created as the engine's serializer creates one (a serialized field of such a class is never null).
using System;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Drasario.Player.Menus
{
    public static class MenuFill
    {
        public static Component Menu(GameObject gameObject, string typeName, params (string, object)[] fields)
        {
            Component menu = TitleScreen.HiddenMenu(gameObject, typeName, fields);
            if (menu != null) foreach (Component c in menu.GetComponentsInChildren<Component>(true)) Fill(c, 3);
            return menu;
        }

        /// <summary>Creates each null serialized field of a [Serializable] class (not an engine object) of the object.</summary>
        public static void Fill(object target, int depth)
        {
            if (target == null || depth <= 0) return;
            for (Type t = target.GetType(); t != null && t.Assembly != typeof(Object).Assembly && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    Type type = field.FieldType;
                    bool serialized = field.IsPublic || field.GetCustomAttribute<SerializeField>() != null;
                    if (!serialized || !type.IsClass || type.IsAbstract || type == typeof(string) || typeof(Object).IsAssignableFrom(type)
                        || type.IsArray || type.IsGenericType || type.GetCustomAttribute<SerializableAttribute>() == null
                        || field.GetValue(target) != null) continue;
                    ConstructorInfo constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    object value = constructor != null ? constructor.Invoke(null) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                    field.SetValue(target, value);
                    Fill(value, depth - 1);
                }
            }
        }
    }
}
