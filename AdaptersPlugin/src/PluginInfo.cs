/*
 * Plain data shapes that the plug-in manager fills to list plug-ins and to describe their members.
 * Newtonsoft leaves null members out of the JSON, so a method entry is written with only Type and
 * Name, and an info entry has no LastErrorMessage when none is set.
 */
using AdaptersPluginMef.Contract;
using Newtonsoft.Json;

namespace AdaptersPlugin
{
	public class PluginInfo
	{
		public string Name;
		public string Version;
		public PluginStatus Status;
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string LastErrorMessage = null;
	}

	public class PluginDetail
	{
		public string Type;  // method, attribute
		public string Name;
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string Fieldtype = null;  // only for attribues
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public object Value = null; // only for attributes
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public bool? Readonly = null;

	}
}
