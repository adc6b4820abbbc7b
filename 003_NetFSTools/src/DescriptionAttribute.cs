/*
 * Attribute, at most one per field, carrying a description set at construction, an optional longer
 * text and an obsolete flag.
 */
using System;

namespace NetFSTools
{
	[System.AttributeUsage( System.AttributeTargets.Field, AllowMultiple=false)]
	public class DescriptionAttribute : System.Attribute
	{
		public bool   IsObsolete;
		public string LongDesc = "";

		public DescriptionAttribute(string description) 
		{
			this.description = description;
		}

		public string Description
		{
			get {return description;}
		}

		private string description;
	}
}
