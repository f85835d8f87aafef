/*
 * A parameterless marker attribute, allowed once per class or struct and not inherited.
 */
using System;

namespace Markers
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
	internal sealed class MarkerAttribute : Attribute
	{
		public MarkerAttribute() { }
	}
}
