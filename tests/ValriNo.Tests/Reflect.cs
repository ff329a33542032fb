/*
 * Gives tests access to fields and methods by name through reflection: a Type argument targets
 * static members with a null instance, any other object its own instance members, and lookups
 * cover public and non-public members alike.
 */
using System;
using System.Reflection;

namespace ValriNo.Tests
{
    /// <summary>Reaches the program's private fields and methods; a Type stands for its static members.</summary>
    static class Reflect
    {
        public const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        public static object Get(object o, string n) { return (o as Type ?? o.GetType()).GetField(n, Any).GetValue(o is Type ? null : o); }
        public static void Set(object o, string n, object v) { (o as Type ?? o.GetType()).GetField(n, Any).SetValue(o is Type ? null : o, v); }
        public static object Call(object o, string n, params object[] a)
        {
            // Invoke wraps whatever the method throws, so the inner exception is rethrown with its
            // own type and stack and Assert.Throws sees it.
            try { return (o as Type ?? o.GetType()).GetMethod(n, Any).Invoke(o is Type ? null : o, a); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }
    }
}
