// Stand-in for Unity's AOT.MonoPInvokeCallbackAttribute (the Unity engine can't be had here): it marks
// static methods handed to native code as callbacks; .NET needs no such mark, so it only records the type.
using System;

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}
