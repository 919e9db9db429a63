/*
 * Writes the payload of a hello report as one JSON object through a Json.NET JsonWriter.
 * WriteHello opens the outer object, and for each nested section it writes the property name and
 * then calls a helper that writes a complete object of its own. Each helper must therefore be
 * called right after a property name or at the top level. Process, environment and build values
 * are read at the moment of the call, not stored.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using Valvalix.HardwareAPI.Internal;
using Valvalix.HardwareAPI.Runtime;
using Newtonsoft.Json;

namespace Valvalix.HardwareAPI.Interop.Remote
{
	static class JsonWriterExtensions
	{
		public static void WriteDeviceInfo(this JsonWriter jsonWriter, DeviceInfo deviceInfo)
		{
			jsonWriter.WriteStartObject();
			jsonWriter.WritePropertyName("device_id");
			jsonWriter.WriteValue(deviceInfo.id);
			jsonWriter.WritePropertyName("device_model");
			jsonWriter.WriteValue(deviceInfo.modelNumber);
			jsonWriter.WritePropertyName("firmware_version");
			jsonWriter.WriteValue(deviceInfo.firmwareVersion);
			jsonWriter.WritePropertyName("hardware_version");
			jsonWriter.WriteValue(deviceInfo.hardwareVersion);
			jsonWriter.WriteEndObject();
		}

		public static void WriteDeviceInfoExt(this JsonWriter jsonWriter, ExtendedDeviceInfo deviceInfoExt)
		{
			jsonWriter.WriteStartObject();
			jsonWriter.WritePropertyName("device_id");
			jsonWriter.WriteValue(deviceInfoExt.deviceId);
			jsonWriter.WritePropertyName("firmware_version_id");
			jsonWriter.WriteValue(deviceInfoExt.firmwareVersionId);
			jsonWriter.WriteEndObject();
		}

		public static void WriteProcessInfo(this JsonWriter jsonWriter)
		{
			// ProcessInfo is queried on each call, so every report carries the current process
			// details.
			var processInfo = ProcessInfo.ForCurrentProcess();
			jsonWriter.WriteStartObject();
			jsonWriter.WritePropertyName("process_id");
			jsonWriter.WriteValue(processInfo.id);
			jsonWriter.WritePropertyName("process_name");
			jsonWriter.WriteValue(processInfo.name);
			jsonWriter.WritePropertyName("process_start_time");
			jsonWriter.WriteValue(processInfo.startTime);
			jsonWriter.WritePropertyName("machine_name");
			jsonWriter.WriteValue(processInfo.machineName);
			jsonWriter.WriteEndObject();
		}

		public static void WriteEnvironmentInfo(this JsonWriter jsonWriter)
		{
			jsonWriter.WriteStartObject();
			jsonWriter.WritePropertyName("timezone");
			// The id is the time zone's name as the platform gives it, not a UTC offset.
			jsonWriter.WriteValue(TimeZoneInfo.Local.Id);
			jsonWriter.WritePropertyName("dotnet_version");
			jsonWriter.WriteValue(RuntimeInformation.FrameworkDescription);
			jsonWriter.WritePropertyName("os");
			jsonWriter.WriteValue(Environment.OSVersion.VersionString);
			jsonWriter.WritePropertyName("architecture");
			// The enum is written as its name, such as X64, so the JSON value is a string.
			jsonWriter.WriteValue(RuntimeInformation.OSArchitecture.ToString());
			jsonWriter.WritePropertyName("culture");
			// InstalledUICulture is the culture of the OS install, not the current thread's
			// culture.
			jsonWriter.WriteValue(CultureInfo.InstalledUICulture.Name);
			jsonWriter.WritePropertyName("user_name");
			jsonWriter.WriteValue(Environment.UserName);
			jsonWriter.WritePropertyName("user_domain_name");
			jsonWriter.WriteValue(Environment.UserDomainName);
			jsonWriter.WriteEndObject();
		}

		public static void WriteBuildInfo(this JsonWriter jsonWriter, Assembly assembly)
		{
			jsonWriter.WriteStartObject();
			jsonWriter.WritePropertyName("product_name");
			jsonWriter.WriteValue("HardwareAPI CSharp");

			var attributes = assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute));
			// Writes the property only when the assembly has an AssemblyMetadata attribute with
			// that key, and the first match wins. A missing key leaves the property out rather
			// than writing null.
			bool TryWriteMetadataAttribute(string metadataAttributeKey, string jsonPropertyName)
			{
				var metadataAttribute = attributes
					.Where(d => (d as AssemblyMetadataAttribute).Key == metadataAttributeKey)
					.Select(p => p as AssemblyMetadataAttribute).FirstOrDefault();
				if (metadataAttribute != null)
				{
					jsonWriter.WritePropertyName(jsonPropertyName);
					jsonWriter.WriteValue(metadataAttribute.Value);
					return true;
				}
				return false;
			}
			var configurationAttributes = assembly.GetCustomAttributes(typeof(AssemblyConfigurationAttribute));
			TryWriteMetadataAttribute("ApiVersion", "product_version");
			TryWriteMetadataAttribute("BranchName", "branch_name");
			TryWriteMetadataAttribute("CommitShortSha", "commit_short_sha");
			TryWriteMetadataAttribute("BuildId", "build_id");

			// Unlike the metadata properties, configuration is always written. A missing
			// attribute, or one whose value is empty or whitespace, falls back to "Release".
			jsonWriter.WritePropertyName("configuration");
			var configurationAttribute = configurationAttributes.Where(a => a is AssemblyConfigurationAttribute).Select(a => a as AssemblyConfigurationAttribute).FirstOrDefault();
			if (configurationAttribute != null && !string.IsNullOrWhiteSpace(configurationAttribute.Configuration))
            {
				jsonWriter.WriteValue(configurationAttribute.Configuration);
			}
			else
			{
				jsonWriter.WriteValue("Release");
			}

			jsonWriter.WriteEndObject();
		}

		public static void WriteHello(this JsonWriter jsonWriter, object sender, byte responseHeaderCode, DeviceInfo deviceInfo, string deviceAddress, DeviceInfoSource source, ExtendedDeviceInfo? deviceInfoExt, bool isAvailable)
		{
			jsonWriter.WriteStartObject();
			jsonWriter.WritePropertyName("sender");
			// Only the sender's short type name is sent, without its namespace or any of its
			// state.
			jsonWriter.WriteValue(sender.GetType().Name ?? "");
			jsonWriter.WritePropertyName("source");
			// string.Format sends source as its ToString text, not as a JSON number or object.
			jsonWriter.WriteValue(string.Format("{0}", source));
			jsonWriter.WritePropertyName("device_wakeup_rhc");
			// The byte goes out as a JSON number from 0 to 255.
			jsonWriter.WriteValue(responseHeaderCode);
			jsonWriter.WritePropertyName("is_available");
			// Written as the string "True" or "False", not as a JSON boolean.
			jsonWriter.WriteValue(string.Format("{0}", isAvailable));
			jsonWriter.WritePropertyName("device_address");
			jsonWriter.WriteValue(deviceAddress);
			jsonWriter.WritePropertyName("device_info");
			WriteDeviceInfo(jsonWriter, deviceInfo);
			// When deviceInfoExt is null, the extended_device_info property is left out entirely.
			if (deviceInfoExt.HasValue)
			{
				jsonWriter.WritePropertyName("extended_device_info");
				WriteDeviceInfoExt(jsonWriter, deviceInfoExt.Value);
			}
			jsonWriter.WritePropertyName("process_info");
			WriteProcessInfo(jsonWriter);
			jsonWriter.WritePropertyName("environment_info");
			WriteEnvironmentInfo(jsonWriter);
			jsonWriter.WritePropertyName("build_info");
			// Build metadata is read from the assembly that defines MessageBus, not from the
			// caller's assembly.
			WriteBuildInfo(jsonWriter, typeof(HardwareAPI.Runtime.MessageBus).Assembly);
			jsonWriter.WriteEndObject();
		}
	}
}
