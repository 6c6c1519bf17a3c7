/*
 * Lets methods be tagged as native callbacks; the type argument is ignored.
 */
using System;

[AttributeUsage(AttributeTargets.Method)]
public sealed class MonoPInvokeCallbackAttribute : Attribute {
	public MonoPInvokeCallbackAttribute(Type t) {}
}
