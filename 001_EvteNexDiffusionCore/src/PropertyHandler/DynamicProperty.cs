/*
 * Declares an abstract contract for a typed value that also holds named child properties, each of
 * which may carry its own value type.
 */
using System;

namespace EvteNex.DiffusionCore.PropertyHandler
{
	public abstract class DynamicProperty<T>
	{
		public abstract T Value { get; set; }
		public abstract TValue GetValue<TValue>(String name);
		public abstract void SetValue<TValue>(String name, TValue value);
		public abstract bool HasProperty(String name);
		public abstract void AddProperty<TValue>(String name, DynamicProperty<TValue> property);
		public abstract void RemoveProperty(String name);
		public abstract DynamicProperty<TValue> GetProperty<TValue>(String name);
	}
}
