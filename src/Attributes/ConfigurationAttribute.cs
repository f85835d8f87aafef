/*
 * Defines an attribute that carries three permission switches and a description text. It can be
 * applied any number of times to almost any kind of code element.
 */
using System;

namespace Attributes
{
	/// <summary>
	/// AllowMultiple lets one target carry several instances. Inherited = false keeps derived
	/// classes and overriding members from picking them up.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Parameter | AttributeTargets.Delegate, AllowMultiple = true, Inherited = false)]
	[System.Runtime.InteropServices.ComVisible(true)]
	internal sealed class ConfigurationAttribute : Attribute
	{
		/// <summary>
		/// All three switches start true, so an attribute applied with no named arguments reads as
		/// true for each.
		/// </summary>
		private bool allowAccess = true;
		private bool allowExport = true;
		private bool allowImport = true;
		private string description = "";

		public ConfigurationAttribute() { }

		public bool AllowAccess
		{
			get => allowAccess;
			set => allowAccess = value;
		}

		public bool AllowExport
		{
			get => allowExport;
			set => allowExport = value;
		}

		public string Description
		{
			get => description;
			set => description = value;
		}

		public bool AllowImport
		{
			get => allowImport;
			set => allowImport = value;
		}
	}
}
