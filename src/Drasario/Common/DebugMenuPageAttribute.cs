using System;

namespace Drasario.Common
{
    /// <summary>
    /// This attribute marks a class containing a method accepting a <see cref="IDebugMenuPage"/> as an argument.
    /// This method should create all <see cref="IDebugMenuWidget"/> on this page.
    /// </summary>
    /// <example>
    /// The following example is allowing to display information on the debug menu page named "Physics".
    /// <code>
    /// [DebugMenuPage("Physics")]
    /// public class MyPhysicsMonitor
    /// {
    ///     &#47;// Create and setup new widgets on the debug menu page.
    ///     public static void SetDebugPage(IDebugMenuPage debugMenuPage)
    ///     {
    ///         debugMenuPage.AddWidget("AddForce", world.AddForce, new Vector3(500, 0, 0));
    ///         debugMenuPage.AddWidget("DragXYZ", GetFormatedDrag);
    ///     }
    /// 
    ///     &#47;// Method called each time the widget list need to be updated.
    ///     public static string GetFormatedDrag()
    ///     {
    ///         return world.Drag.ToFormatedStringXYZ();
    ///     }
    /// }
    /// </code>
    /// </example>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class DebugMenuPageAttribute : Attribute
    {
        public string DebugMenuPagePath
        {
            get { return _debugMenuPagePath; }
        }
        private string _debugMenuPagePath = string.Empty;
        /// <summary>
        /// Static flag, so the scan runs at most once per domain load.
        /// </summary>
        private static bool _isInitialized = false;

        public DebugMenuPageAttribute(string debugMenuPagePath)
        {
            _debugMenuPagePath = debugMenuPagePath;
        }

        /// <summary>
        /// Public static method (called at start) in charge of invoking registration method, found by analyzing all classes marked with the attribute.
        /// </summary>
        public static void Initialize()
        {
            // The flag is set only after registration finishes, so an exception escaping
            // registration allows a retry.
            if (!_isInitialized)
            {
                RegisterDebugMenuPages();
                _isInitialized = true;
            }
        }

        private static void RegisterDebugMenuPages()
        {
            // Every type with the attribute is scanned, inherited markers included as the true
            // argument requests.
            System.Type[] types = ReflectionTools.FindTypesWithAttribute<DebugMenuPageAttribute>(true).ToArray();

            for (int i = 0; i < types.Length; i++)
            {
                System.Type type = types[i];
                try
                {
                    System.Reflection.MethodInfo methodInfo = FindMethodWithDebugMenuPageArg(type);
                    DebugMenuPageAttribute attribute = System.Attribute.GetCustomAttribute(type, typeof(DebugMenuPageAttribute)) as DebugMenuPageAttribute;
                    // GetPage creates the page when missing, so each path always gets a page.
                    IDebugMenuPage debugMenuPage = IDebugMenu.Instance.GetPage(attribute.DebugMenuPagePath);

                    // Static methods only, hence the null target.
                    methodInfo.Invoke(null, new object[] { debugMenuPage });
                }
                catch (System.MissingMethodException exception)
                {
                    IDrasarioLogger.LogError<DebugMenuTag>(typeof(DebugMenuPageAttribute).Name, exception.Message, null);
                }
            }
        }

        /// <summary>
        /// Look for a public static method with an input parameter of type <see cref="IDebugMenuPage"/>.
        /// </summary>
        private static System.Reflection.MethodInfo FindMethodWithDebugMenuPageArg(System.Type type)
        {
            // DeclaredOnly ignores methods inherited from base classes.
            System.Reflection.MethodInfo[] definitions = type.GetMethods
            (
                System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.DeclaredOnly
            );

            for (int i = 0; i < definitions.Length; i++)
            {
                System.Reflection.MethodInfo info = definitions[i];
                System.Reflection.ParameterInfo[] parameters = info.GetParameters();

                // The first matching method wins if several exist.
                if (parameters.Length == 1 && parameters[0].ParameterType == typeof(IDebugMenuPage))
                {
                    return info;
                }
            }

            throw new System.MissingMethodException("Couldn't find a public static method with a single IDebugMenuPage argument for the type " + type.Name);
        }
    }
}
