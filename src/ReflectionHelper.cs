/*
 * Wraps late-bound member access through Type.InvokeMember so COM objects can be driven without
 * compiled interop types. Each helper rethrows any failure as a plain Exception naming the member.
 * The new exception carries only the original message, not the original exception.
 */
using System;
using System.Reflection;

namespace AddinMarshallingBootstrapper {
	public static class ReflectionHelper {
		public static object InvokeMethod(object obj, string sMethod, object[] oParam) {
			try {
				return obj.GetType().InvokeMember(sMethod, BindingFlags.InvokeMethod, null, obj, oParam);
			} catch (Exception ex) {
				throw new Exception("Unable to invoke method " + sMethod + " (" + ex.Message + ")");
			}
		}

		public static object GetProperty(object obj, string sProperty) {
			try {
				// Passing null arguments reads a parameterless property such as Count or
				// Description.
				return obj.GetType().InvokeMember(sProperty, BindingFlags.GetProperty, null, obj, null);
			} catch (Exception ex) {
				throw new Exception("Unable to get property " + sProperty + " (" + ex.Message + ")");
			}
		}

		public static void SetProperty(object obj, string sProperty, object oValue) {
			try {
				obj.GetType().InvokeMember(
					sProperty, BindingFlags.SetProperty, null, obj, new object[] { oValue });
			} catch (Exception ex) {
				throw new Exception("Unable to set property " + sProperty + " as " + oValue + " (" + ex.Message + ")");
			}
		}
	}
}
