/*
 * Holds one helper that writes a Unity Quaternion into unmanaged memory as four floats in a row.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

public class UnityOptimizationPlugin {
  public UnityOptimizationPlugin() {
  }

  /// <summary>
  /// Unity's indexer returns x, y, z, w for 0 to 3, so q[3] is written first. Each float's bits
  /// pass unchanged through an int into WriteInt32 at offsets 0, 4, 8 and 12.
  /// </summary>
  private static void MarshalHelperWrite(ref IntPtr ptr, ref Quaternion q) {
    Marshal.WriteInt32(ptr, Marshal.SizeOf(typeof(float)) * 0, System.BitConverter.ToInt32(System.BitConverter.GetBytes(q[3]), 0)); // w
    Marshal.WriteInt32(ptr, Marshal.SizeOf(typeof(float)) * 1, System.BitConverter.ToInt32(System.BitConverter.GetBytes(q[0]), 0)); // x
    Marshal.WriteInt32(ptr, Marshal.SizeOf(typeof(float)) * 2, System.BitConverter.ToInt32(System.BitConverter.GetBytes(q[1]), 0)); // y
    Marshal.WriteInt32(ptr, Marshal.SizeOf(typeof(float)) * 3, System.BitConverter.ToInt32(System.BitConverter.GetBytes(q[2]), 0)); // z
  }
}
