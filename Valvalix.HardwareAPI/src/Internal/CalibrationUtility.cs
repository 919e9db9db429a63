/*
 * Keeps one orientation calibration per device as a JSON file and reads it back. GetKey waits for
 * the device to be ready, then mixes hashes of its endpoint, its runtime type name and its device
 * info into a file name. Save writes that file through SystemInformation, and Load reads it
 * through the shared static reader, returning a supplied default when the read fails.
 * SaveOrientationAsync runs the save on the thread pool without waiting for it. LoadOrientation
 * falls back to the identity quaternion, and CalibrateOrientation turns a reading into its
 * inverse.
 */
using System;
using System.Threading.Tasks;
using Valvalix.HardwareAPI.Interop;
using Valvalix.HardwareAPI.Protocol.V3;
using Valvalix.HardwareAPI.Runtime;
using Newtonsoft.Json;

namespace Valvalix.HardwareAPI.Internal
{
  class CalibrationUtility
  {
    static SystemInformationReader s_Reader;

    static CalibrationUtility()
    {
      s_Reader = new SystemInformationReader();
    }

    static string GetKey(Device device)
    {
      // Blocks until the device is ready, before the key reads deviceInfo.Value.
      device.WaitReady();

      int hash = 2118541809; // "random" seed value
      hash = hash * -1521134295 + GetStableHash(device.endpoint.addressNamespace + ":" + device.endpoint.address); // values in the magnitude of 2^32 are used so there's no reason to use modulation
      hash = hash * -1521134295 + GetStableHash(device.GetType().FullName);
      hash = hash * -1521134295 + device.deviceInfo.Value.GetHashCode();

      // The file name is the signed decimal hash, such as "-1234.json", so the same inputs find
      // the same file again.
      return string.Format("{0}.json", hash);
    }

    /// <summary>
    /// String and Type hash codes differ from one process to the next, so the key hashes the
    /// characters itself to find the same file in every run.
    /// </summary>
    static int GetStableHash(string s)
    {
      int hash = 0;
      // For "ab": 0*31+97 = 97, then 97*31+98 = 3105.
      foreach (var c in s)
        hash = hash * 31 + c;
      return hash;
    }

    static void Save<T>(Device device, T calibration)
    {
      var key = GetKey(device);

      SystemInformation.WriteJson(key, calibration);
    }

    static T Load<T>(Device device, T defaultValue)
    {
      var key = GetKey(device);

      // A missing or unreadable file gives the caller's default rather than an exception.
      if (s_Reader.TryReadJson<T>(key, out var t))
      {
        return t;
      }
      else
      {
        return defaultValue;
      }
    }

    [Serializable]
    internal struct OrientationCalibration
    {
      /// <summary>
      /// The public fields are what gets written to and read from the JSON file.
      /// </summary>
      public float x, y, z, w;

      /// <summary>
      /// The implicit tuple conversions let callers pass or receive a plain (x, y, z, w) tuple.
      /// </summary>
      public static implicit operator (float x, float y, float z, float w)(OrientationCalibration c) => (c.x, c.y, c.z, c.w);
      public static implicit operator OrientationCalibration((float x, float y, float z, float w) t) => new OrientationCalibration(t.x, t.y, t.z, t.w);

      public OrientationCalibration(float x, float y, float z, float w)
      {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
      }
    }

    internal static void SaveOrientationAsync(Device device, OrientationCalibration calibration)
    {
      // The task is not returned, so the caller cannot wait for the write or see its exceptions.
      Task.Run(() =>
      {
        Save(device, calibration);
      });
    }

    internal static OrientationCalibration LoadOrientation(Device device)
    {
      // (0, 0, 0, 1) is the identity rotation, with w last.
      var defaultValue = new OrientationCalibration(0, 0, 0, 1);

      return Load(device, defaultValue);
    }

    internal static OrientationCalibration CalibrateOrientation(in (float x, float y, float z, float w) orientation, out OrientationCalibration calibration)
    {
      // The out parameter and the return value get the same inverse of the given orientation.
      return calibration = OrientationUtility.InverseQuaternion(orientation);
    }
  }
}
