/*
 * Finds adapter plug-ins with MEF in one folder and gives a host one place to list, start, stop,
 * inspect, call and configure them by name. The constructor builds a directory catalog and a
 * container. LoadPlugins has to run first, because it fills Plugins and every other method loops
 * over or searches that list. Lookups by name ignore case and take the first match. Between Start
 * and Stop, each plug-in's status events are passed on through this manager's own event.
 */
using AdaptersPluginMef.Contract;
using AdaptersPlugin.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AdaptersPlugin
{
	public delegate void PluginStatusOccured(object sender, PluginStatusEventArgs e);

	public class PluginManager
	{
		private CompositionContainer _container;

		/// <summary>
		/// ComposeParts fills this with one lazy entry per IExternalAdapter export. Metadata is
		/// read without creating the plug-in, and Value creates it on first access.
		/// </summary>
		[ImportMany(AllowRecomposition = true)]
		public List<Lazy<IExternalAdapter, IPluginInfo>> Plugins
		{
			get;
			set;
		}

		private DirectoryCatalog _catalog;
		/// <summary>
		/// Raised with the sender and arguments of a plug-in's status event, passed through
		/// unchanged.
		/// </summary>
		public event AdaptersPluginMef.Contract.PluginStatusOccured statusOccuredEvent;

		public PluginManager(string pluginFolder)
		{
			// Under a debugger, the folder passed in is ignored and the relative folder "plugins"
			// is used instead.
			if (Debugger.IsAttached)
				pluginFolder = "plugins"; // set this as output of the plugins project

			// DirectoryCatalog throws for a missing directory, so the folder is created first and
			// an empty catalog can still be built.
			if (!Directory.Exists(pluginFolder))
			{
				Directory.CreateDirectory(pluginFolder);
			}

			// Only file names matching *Plugin.*.dll are scanned, e.g. SensorPlugin.Core.dll. The
			// true argument makes the container thread-safe.
			_catalog = new DirectoryCatalog(pluginFolder, "*Plugin.*.dll");
			_container = new CompositionContainer(_catalog, true);
		}

		public void LoadPlugins()
		{
			try
			{
				_catalog.Refresh();  // Re-examines the contents of the file system.
				_container.ComposeParts(this); // this is where the work is done - the
											   // container's ComposeParts method breaks the container down to get all the
											   // exports to satisfy the import and compose this part - the application.
											   // This is done by setting the import properties values of the parts that
											   // satisfy the import to the export.
			}
			catch (CompositionException compositionException)
			{
				// Composition errors are printed and leave no plug-in loaded.
				Console.WriteLine(compositionException.ToString());
				// Plugins is still null if composition failed before setting it. It becomes an
				// empty list so that later loops and lookups have something to walk, and a list
				// from an earlier load is kept.
				Plugins ??= new List<Lazy<IExternalAdapter, IPluginInfo>>();
			}
		}

		public List<PluginInfo> GetPluginList()
		{
			var ret = new List<PluginInfo>();

			// Reading Value creates each plug-in instance, so listing instantiates every plug-in.
			foreach (var plugin in Plugins)
			{
				ret.Add(new PluginInfo()
				{
					Name = plugin.Metadata.PluginName,
					Version = plugin.Metadata.Version,
					Status = plugin.Value.GetStatus(),
					LastErrorMessage = plugin.Value.GetLastErrorMessage(),
				});
			}

			return ret;
		}

		public void Start()
		{
			foreach (var plugin in Plugins)
			{
				plugin.Value.pluginStatusOccuredEvent += Plugin_statusOccuredEvent;

				// The Enabled flag is read from the current settings at each call.
				if (plugin.Value.GetSettings().Enabled)
				{
					plugin.Value.Start();
				}
			}
		}

		public void Stop()
		{
			foreach (var plugin in Plugins)
			{
				plugin.Value.pluginStatusOccuredEvent -= Plugin_statusOccuredEvent;

				// Enabled is read again at this moment and is not remembered from Start.
				if (plugin.Value.GetSettings().Enabled)
				{
					plugin.Value.Stop();
				}
			}
		}

		private void Plugin_statusOccuredEvent(object sender, PluginStatusEventArgs e)
		{
			statusOccuredEvent?.Invoke(sender, e);
		}

		/// <summary>
		/// Returns one "method" entry per public RestInvokable method, then one entry per public
		/// settings field not marked Hidden, then one per public settings property. An unknown name
		/// gives an empty list.
		/// </summary>
		public List<PluginDetail> GetPluginDetails(string pluginId)
		{
			var ret = new List<PluginDetail>();

			var plugin = Plugins.Find(x => x.Metadata.PluginName.Equals(pluginId, StringComparison.OrdinalIgnoreCase));
			if (null == plugin) return ret;
			// All values are read from this one settings instance. The type lookups below call
			// GetSettings again.
			var allsettings = plugin.Value.GetSettings();

			var methods = plugin.Value.GetType().GetMethods().Where(x => x.IsDefined(typeof(RestInvokableAttribute), true)).ToList();
			foreach (var m in methods)
			{
				ret.Add(new PluginDetail { Type = "method", Name = m.Name });
			}

			// FullName gives e.g. "System.Int32", which ToNormalizedType turns into "int".
			var attributes = plugin.Value.GetSettings().GetType().GetFields().Where(x => !x.IsDefined(typeof(HiddenAttribute), true)).Select(x => new { Name = x.Name, Type = x.FieldType.FullName, Value = x.GetValue(allsettings), CustomAttributes = x.CustomAttributes }).ToList();
			foreach (var attr in attributes)
			{
				// A field is read-only only when it carries exactly ReadOnlyAttribute. Subclasses
				// of that attribute do not count.
				var ro = attr.CustomAttributes.Count(x => x.AttributeType == typeof(ReadOnlyAttribute)) > 0;

				ret.Add(new PluginDetail {
					Type = "attribute",
					Name = attr.Name,
					Fieldtype = attr.Type.ToNormalizedType(),
					Value = attr.Value,
					Readonly = ro
				});
			}

			// Properties are not filtered by Hidden and are all marked read-only. The detail-list
			// SetSettings below writes fields only.
			attributes = plugin.Value.GetSettings().GetType().GetProperties().Select(x => new { Name = x.Name, Type = x.PropertyType.FullName, Value = x.GetValue(allsettings), CustomAttributes = x.CustomAttributes }).ToList();
			foreach (var attr in attributes)
			{
				ret.Add(new PluginDetail
				{
					Type = "attribute",
					Name = attr.Name,
					Fieldtype = attr.Type.ToNormalizedType(),
					Value = attr.Value,
					Readonly = true
				});
			}

			return ret;
		}

		/// <summary>
		/// Calls a public RestInvokable method of the named plug-in. On success, response holds the
		/// return value. Otherwise it holds "UNKNOWN_PLUGIN [name]", "UNKNOWN_METHOD [name]" or the
		/// exception message.
		/// </summary>
		public bool InvokeMethod(string pluginId, string methodname, object[] parameters, out object response)
		{
			bool success;
			var plugin = Plugins.Find(x => x.Metadata.PluginName.Equals(pluginId, StringComparison.OrdinalIgnoreCase));

			if (null == plugin)
			{
				response = $"UNKNOWN_PLUGIN [{pluginId}]";
				success = false;
			}
			else
			{
				// Lookup by name alone throws AmbiguousMatchException for an overloaded name,
				// outside the try below.
				var method = plugin.Value.GetType().GetMethod(methodname);
				// A public method without RestInvokable is reported exactly like a missing one.
				if (null == method || !method.IsDefined(typeof(RestInvokableAttribute), true))
				{
					response = $"UNKNOWN_METHOD [{methodname}]";
					success = false;
				}
				else
				{
					try
					{
						// A wrong parameter count or type makes Invoke throw, and that lands in
						// the catch.
						response = method.Invoke(plugin.Value, parameters);
						success = true;
					}
					catch (Exception ex)
					{
						// Exceptions from the method itself arrive wrapped in
						// TargetInvocationException, so the inner message comes first. Argument
						// errors have no inner exception and use their own message.
						response = ex.InnerException?.Message ?? ex.Message;
						success = false;
					}
				}
			}

			return success;
		}

		public ISetting GetSettings(string pluginName)
		{
			var plugin = Plugins.Find(x => x.Metadata.PluginName.Equals(pluginName, StringComparison.OrdinalIgnoreCase));
			if (null == plugin) return null;
			return plugin.Value.GetSettings();
		}

		public bool SetSettings(string pluginName, ISetting settings)
		{
			var plugin = Plugins.Find(x => x.Metadata.PluginName.Equals(pluginName, StringComparison.OrdinalIgnoreCase));
			if (null == plugin) return false;

			// This overload raises no pluginSettingsChanged itself, unlike the detail-list
			// overload.
			plugin.Value.SetSettings(settings);
			return true;
		}

		public bool SetSettings(string pluginName, string settings)
		{
			var plugin = Plugins.Find(x => x.Metadata.PluginName.Equals(pluginName, StringComparison.OrdinalIgnoreCase));
			if (null == plugin) return false;

			plugin.Value.SetSettings(settings);
			return true;
		}

		public bool SetSettings(string pluginName, List<PluginDetail> items)
		{
			var plugin = Plugins.Find(x => x.Metadata.PluginName.Equals(pluginName, StringComparison.OrdinalIgnoreCase));
			if (null == plugin) return false;

			// Each name is looked up as a public field, matched by exact case. Names without a
			// field are skipped. A value that cannot be converted throws, leaving earlier fields
			// changed and no event raised.
			foreach (var item in items)
			{
				var field = plugin.Value.Settings.GetType().GetField(item.Name);
				if (null == field) continue;
				// The value is converted to the field's type, e.g. a JSON Int64 for an int field.
				field.SetValue(plugin.Value.Settings, item.Value is IConvertible ? Convert.ChangeType(item.Value, field.FieldType) : item.Value);
			}

			// One change event follows all items, with this manager as sender and null arguments,
			// even when no field matched.
			plugin.Value.pluginSettingsChanged?.Invoke(this, null);
			return true;
		}
	}
}
