// Stand-in for Unity's engine assemblies: only the types that src/System.cs names.
using System;

namespace AOT
{
	/// <summary>
	/// Marks a static method that native code calls back; Unity's ahead-of-time compiler reads it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class MonoPInvokeCallbackAttribute : Attribute
	{
		public MonoPInvokeCallbackAttribute(Type type)
		{
		}
	}
}

namespace UnityEngine
{
	public class Debug
	{
	}
}
