/*
 * Console host that loads plug-ins from a Plugins folder three levels above the working directory
 * and hands each one its JSON settings file. For each plug-in it then prints metadata, settings
 * fields, the pairing result, status and RestInvokable methods, then waits for input. Settings are
 * applied before printing because printing also starts enabled plug-ins.
 */
using AdaptersPluginMef.Contract;
using System;
using System.Linq;
using static AdaptersPlugin.Helpers.Helpers;
using Newtonsoft.Json;
using System.Reflection;
using AdaptersPlugin;

namespace AdaptersPlugin
{
	class Program
	{
		/// <summary>
		/// The path is relative to the working directory, so the folder found depends on where the
		/// program is started.
		/// </summary>
		private static readonly string _pluginFolder = System.IO.Path.Combine("..", "..", "..", "Plugins");
		private static PluginManager _app;


		static void Main(string[] args)
		{
			_app = new PluginManager(_pluginFolder);
			_app.LoadPlugins();
			LoadPluginSettings();
			PrintPluginInfo();
			// Console.ReadKey throws when input is redirected, so a redirected run reads one
			// character from the stream instead.
			if (Console.IsInputRedirected)
				Console.In.Read();
			else
				Console.ReadKey();
		}

		/// <summary>
		/// Gives each plug-in the settings of the JSON file named after it beside the plug-ins, when
		/// there is one.
		/// </summary>
		private static void LoadPluginSettings()
		{
			foreach (var p in _app.Plugins)
			{
				// For example, a plug-in named Foo reads Foo.json from this same folder.
				var file = System.IO.Path.Combine(_pluginFolder, p.Metadata.PluginName + ".json");
				if (System.IO.File.Exists(file))
					_app.SetSettings(p.Metadata.PluginName, System.IO.File.ReadAllText(file));
			}
		}

		/// <summary>
		/// Prints info about any plugins that are loaded
		/// </summary>
		private static void PrintPluginInfo()
		{
			Console.WriteLine(string.Format("{0} plugin(s) loaded..", _app.Plugins.Count));
			Console.WriteLine("Displaying plugin info...");
			Console.WriteLine();

			foreach (var p in _app.Plugins)
			{
				Console.WriteLine("----------------------------------------");
				Console.WriteLine("Name: " + p.Metadata.PluginName);
				Console.WriteLine("Description: " + p.Metadata.Description);
				Console.WriteLine("Version: " + p.Metadata.Version);

				var settings = p.Value.GetSettings();
				var methods = p.Value.GetType().GetMethods();


				// Only public fields are shown here; settings properties are not.
				var fields = p.Value.GetSettings().GetType().GetFields().Select(x => new { Name = x.Name, Type = x.FieldType.FullName, Value = x.GetValue(settings)}).ToList();
				Console.WriteLine(JsonConvert.SerializeObject(fields));

				// Pairing needs a running plug-in.
				if (settings.Enabled)
					p.Value.Start();

				// Looked up by name. A plug-in without a public DoPairing method gives null
				// through ?., which prints as "Pairing: ".
				var pairingMethod = p.Value.GetType().GetMethod("DoPairing");
				try
				{
					var result = pairingMethod?.Invoke(p.Value, null);
					Console.WriteLine("Pairing: " + result);
				}
				catch (TargetInvocationException ex)
				{
					// Exceptions thrown inside DoPairing arrive wrapped in
					// TargetInvocationException, so the inner message is printed.
					Console.WriteLine("Pairing failed: " + ex.InnerException?.Message);
				}
				Console.WriteLine("Status: " + p.Value.GetStatus());

				var restmethod = methods.Where(x => x.IsDefined(typeof(RestInvokableAttribute), true)).ToList();
				var restmethodpar = restmethod.Select(x => new { Name = x.Name, Parameters = x.GetParameters() }).ToList();
				Console.WriteLine(JsonConvert.SerializeObject(restmethodpar));

				Console.WriteLine(JsonConvert.SerializeObject(restmethod.Select(x => x.Name)));


				// TypeNameHandling.Auto writes a $type entry only where a value's runtime type
				// differs from its declared type.
				var json = JsonConvert.SerializeObject(settings, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
				Console.WriteLine(json);
			}
		}
	}
}
