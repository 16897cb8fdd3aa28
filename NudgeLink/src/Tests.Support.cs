using System;

namespace NudgeLink
{
    static partial class Tests
    {
        /// <summary>
        /// Passes only when action throws a T (or a subclass); no exception, or another type,
        /// fails the run with name.
        /// </summary>
        static void Throws<T>(Action action, string name) where T : Exception
        {
            try { action(); }
            catch (T) { return; }
            catch (Exception e) { throw new Exception("FAIL: " + name + " (" + e.GetType().Name + ": " + e.Message + ")"); }
            throw new Exception("FAIL: " + name + " (no exception)");
        }
    }
}
