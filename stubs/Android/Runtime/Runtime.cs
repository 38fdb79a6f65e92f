// Stand-in for Xamarin.Android's Android.Runtime helpers (IJavaObject, GeneratedEnum, JNI handle conventions).
using System;

namespace Android.Runtime
{
    public interface IJavaObject { IntPtr Handle { get; } }

    public enum JniHandleOwnership { }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }
}
