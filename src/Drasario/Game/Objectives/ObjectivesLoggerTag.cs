/*
 * Marker types passed as generic arguments to pick a logging category, as in
 * IDrasarioLogger.LogError<ObjectivesLoggerTag.RequirementsTag>; the nested tags narrow objectives
 * logging to managers, requirements, progression changes or conditions.
 */
namespace Drasario.Game.Objectives
{
    public class ObjectivesLoggerTag : Common.ILoggerTag
    {
        public ObjectivesLoggerTag(): base() { }

        public class ManagerTag : Common.ILoggerTag
        {
            public ManagerTag() : base() { }
        }
        public class RequirementsTag : Common.ILoggerTag
        {
            public RequirementsTag() : base() { }
        }
        public class ProgressionChangesTag : Common.ILoggerTag
        {
            public ProgressionChangesTag() : base() { }
        }
        public class ConditionsTag : Common.ILoggerTag
        {
            public ConditionsTag() : base() { }
        }
    }
}
