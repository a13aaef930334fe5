/*
 * Exposes a native physics engine to Unity as static methods that forward to UnityOdePINVOKE entry
 * points and convert between Unity's Vector3 and Quaternion and raw unmanaged memory. Bodies,
 * geoms and joints are handled by int ids that the create calls return, and the class has no
 * fields, so all simulation state lives on the native side. Vectors are copied through
 * Marshal.AllocHGlobal buffers with StructureToPtr and PtrToStructure, and those buffers are freed
 * in finally blocks. Quaternions go through MarshalHelperWrite and MarshalHelperRead because the
 * native layout puts w first. Getters either receive a pointer into native memory and copy from
 * it, or pass a scratch buffer for the native call to fill.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

public partial class UnityOde {
  /// <summary>
  /// Writes q into an unmanaged block as four floats in the order w, x, y, z, using Unity's indexer
  /// (0=x, 1=y, 2=z, 3=w). Each float goes through GetBytes and ToInt32, so WriteInt32 stores its
  /// exact bit pattern with no rounding or conversion. Example: Quaternion.identity (x=0, y=0, z=0,
  /// w=1) lands as 1, 0, 0, 0 at offsets 0, 4, 8 and 12. StructureToPtr would keep Unity's x-first
  /// order, which is why it isn't used here. ptr is passed by ref but is never changed.
  /// </summary>
  private static void MarshalHelperWrite(ref System.IntPtr ptr, ref UnityEngine.Quaternion q) {
    // The offset is SizeOf(float) times the slot, giving 0, 4, 8 and 12 bytes, so the buffer must
    // hold at least 16 bytes.
    System.Runtime.InteropServices.Marshal.WriteInt32(ptr, (System.Runtime.InteropServices.Marshal.SizeOf(typeof(float)) * 0), BitConverter.ToInt32(BitConverter.GetBytes(q[3]), 0));
    System.Runtime.InteropServices.Marshal.WriteInt32(ptr, (System.Runtime.InteropServices.Marshal.SizeOf(typeof(float)) * 1), BitConverter.ToInt32(BitConverter.GetBytes(q[0]), 0));
    System.Runtime.InteropServices.Marshal.WriteInt32(ptr, (System.Runtime.InteropServices.Marshal.SizeOf(typeof(float)) * 2), BitConverter.ToInt32(BitConverter.GetBytes(q[1]), 0));
    System.Runtime.InteropServices.Marshal.WriteInt32(ptr, (System.Runtime.InteropServices.Marshal.SizeOf(typeof(float)) * 3), BitConverter.ToInt32(BitConverter.GetBytes(q[2]), 0));
  }

  /// <summary>
  /// The twin of MarshalHelperWrite: reads four 32-bit floats in the order w, x, y, z into a Unity
  /// quaternion.
  /// </summary>
  private static void MarshalHelperRead(ref System.IntPtr ptr, out UnityEngine.Quaternion q) {
    // An out struct must be assigned before its indexer can be used, so q starts as all zeros and
    // is then filled slot by slot.
    q = new UnityEngine.Quaternion();
    // The int read back is turned into bytes and then into a float, which restores the exact bits
    // the native side wrote. Slot 0 becomes w.
    q[3] = BitConverter.ToSingle(BitConverter.GetBytes(System.Runtime.InteropServices.Marshal.ReadInt32(ptr, (System.Runtime.InteropServices.Marshal.SizeOf(typeof(float)) * 0))), 0);
    q[0] = BitConverter.ToSingle(BitConverter.GetBytes(System.Runtime.InteropServices.Marshal.ReadInt32(ptr, (System.Runtime.InteropServices.Marshal.SizeOf(typeof(float)) * 1))), 0);
    q[1] = BitConverter.ToSingle(BitConverter.GetBytes(System.Runtime.InteropServices.Marshal.ReadInt32(ptr, (System.Runtime.InteropServices.Marshal.SizeOf(typeof(float)) * 2))), 0);
    q[2] = BitConverter.ToSingle(BitConverter.GetBytes(System.Runtime.InteropServices.Marshal.ReadInt32(ptr, (System.Runtime.InteropServices.Marshal.SizeOf(typeof(float)) * 3))), 0);
  }

  /// <summary>
  /// Which accumulated force odeBodyGetAccumulatedForce/Torque reads: the forces the user applied
  /// before the last step, or gravity.
  /// </summary>
  public enum odeAccumulate {
    /// <summary>
    /// The members are numbered 0 and 1 implicitly. odeBodyGetAccumulatedForce and
    /// odeBodyGetAccumulatedTorque take a plain int, so a value of this enum has to be cast to int
    /// before it is passed.
    /// </summary>
    k_ACC_USER,
    k_ACC_GRAVITY
  }



  /// <summary>
  /// Read from the native side on every access; nothing is cached in managed code.
  /// </summary>
  public static int ALLTHREADS { get { return UnityOdePINVOKE.ALLTHREADS_get(); } }

  /// <summary>
  /// Forwards the index unchanged. The other wrappers here take no context argument, and this class
  /// stores nothing, so any choice of which context they act on is kept by the native side.
  /// </summary>
  public static void setCurrentOdeContext( int threadIdx ) {
    UnityOdePINVOKE.setCurrentOdeContext( threadIdx );
  }

  /// <summary>
  /// Returns the native result as is. initialized() asks the native side again rather than reading
  /// a managed flag.
  /// </summary>
  public static bool initOde( int numThreads ) {
    bool ret = UnityOdePINVOKE.initOde( numThreads );
    return ret;
  }

  /// <summary>
  /// Returns the native bool unchanged. Any ids still held in managed code are plain ints, and this
  /// call doesn't touch them.
  /// </summary>
  public static bool uninitOde() {
    bool ret = UnityOdePINVOKE.uninitOde();
    return ret;
  }

  public static bool initialized()
  {
    bool ret = UnityOdePINVOKE.initialized();
    return ret;
  }

  /// <summary>
  /// Passes the seed straight through; there is no random generator on the managed side.
  /// </summary>
  public static void odeRandSetSeed(uint s) {
    UnityOdePINVOKE.odeRandSetSeed(s);
  }

  public static void allocateODEDataForThread() {
    UnityOdePINVOKE.allocateODEDataForThread();
  }

  /// <summary>
  /// A single switch with no id, forwarded unchanged.
  /// </summary>
  public static void enableJointFeedback(bool enable) {
    UnityOdePINVOKE.enableJointFeedback(enable);
  }

  /// <summary>
  /// Allocates a Vector3-sized (12-byte) unmanaged buffer for the native call to fill. jointType is
  /// forwarded as is, and the odeAccumulate values fit here once cast to int.
  /// </summary>
  public static void odeBodyGetAccumulatedForce(int bodyId, int jointType, out UnityEngine.Vector3 result) {
    IntPtr resultPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    try {
      UnityOdePINVOKE.odeBodyGetAccumulatedForce(bodyId, jointType, resultPtr);
    } finally {
      // This runs in finally so that result is assigned on every path, as an out parameter
      // requires. PtrToStructure copies the floats into a managed Vector3 before the next line
      // frees the buffer, so result never points into freed memory. AllocHGlobal does not zero
      // memory, so if the native call throws, leftover bytes are copied, but the exception still
      // propagates.
      result = (UnityEngine.Vector3)Marshal.PtrToStructure(resultPtr, typeof(UnityEngine.Vector3));
      Marshal.FreeHGlobal(resultPtr);
    }
  }

  /// <summary>
  /// Same buffer pattern as odeBodyGetAccumulatedForce, calling the torque entry point instead.
  /// </summary>
  public static void odeBodyGetAccumulatedTorque(int bodyId, int jointType, out UnityEngine.Vector3 result) {
    IntPtr resultPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    try {
      UnityOdePINVOKE.odeBodyGetAccumulatedTorque(bodyId, jointType, resultPtr);
    } finally {
      result = (UnityEngine.Vector3)Marshal.PtrToStructure(resultPtr, typeof(UnityEngine.Vector3));
      Marshal.FreeHGlobal(resultPtr);
    }
  }

  /// <summary>
  /// Forwards stepSize and breakOnErrors and returns the native bool as is.
  /// </summary>
  public static bool stepOde( float stepSize, bool breakOnErrors ) {
    bool ret = UnityOdePINVOKE.stepOde( stepSize, breakOnErrors);
    return ret;
  }

  /// <summary>
  /// Takes no breakOnErrors flag, unlike stepOde. Both return the native bool unchanged.
  /// </summary>
  public static bool stepOdeFast( float stepSize ) {
    bool ret = UnityOdePINVOKE.stepOdeFast( stepSize );
    return ret;
  }

  /// <summary>
  /// Each of the three saveOdeState overloads calls its own native entry point. The managed side
  /// supplies no defaults, so an omitted slot or sourceContext takes whatever value that native
  /// entry point uses.
  /// </summary>
  public static bool saveOdeState( int slot, int sourceContext ) {
    bool ret = UnityOdePINVOKE.saveOdeState__SWIG_0( slot, sourceContext );
    return ret;
  }

  public static bool saveOdeState( int slot ) {
    bool ret = UnityOdePINVOKE.saveOdeState__SWIG_1( slot );
    return ret;
  }

  public static bool saveOdeState() {
    bool ret = UnityOdePINVOKE.saveOdeState__SWIG_2();
    return ret;
  }

  /// <summary>
  /// Mirrors the saveOdeState overload set: each arity maps to its own native entry point, and
  /// missing arguments are not filled in here.
  /// </summary>
  public static bool restoreOdeState( int slot, bool breakOnErrors ) {
    bool ret = UnityOdePINVOKE.restoreOdeState__SWIG_0( slot, breakOnErrors );
    return ret;
  }

  public static bool restoreOdeState( int slot ) {
    bool ret = UnityOdePINVOKE.restoreOdeState__SWIG_1( slot );
    return ret;
  }

  public static bool restoreOdeState() {
    bool ret = UnityOdePINVOKE.restoreOdeState__SWIG_2();
    return ret;
  }

  /// <summary>
  /// extraFloats is passed as the raw pointer taken from its SWIGTYPE_p_float wrapper, with
  /// extraFloatsAmount as the only count. Nothing here checks that the two agree.
  /// </summary>
  public static bool saveOdeStateToFile( string filename, int slot, int extraFloatsAmount, SWIGTYPE_p_float extraFloats ) {
    bool ret = UnityOdePINVOKE.saveOdeStateToFile( filename, slot, extraFloatsAmount, SWIGTYPE_p_float.getCPtr( extraFloats ) );
    return ret;
  }

  public static bool loadOdeStateFromFile( string filename, int slot, int extraFloatsAmount, SWIGTYPE_p_float extraFloats ) {
    bool ret = UnityOdePINVOKE.loadOdeStateFromFile( filename, slot, extraFloatsAmount, SWIGTYPE_p_float.getCPtr( extraFloats ) );
    return ret;
  }

  public static bool saveOdeStateToFile( string filename, int slot ) {
    // Saves with no extra floats, passing a count of 0 and a null array.
    return saveOdeStateToFile( filename, slot, 0, null );
  }

  public static bool loadOdeStateFromFile( string filename, int slot, int extraFloatsAmount ) {
    // Keeps the caller's extraFloatsAmount but passes a null array wrapper to the four-argument
    // overload.
    return loadOdeStateFromFile( filename, slot, extraFloatsAmount, null );
  }

  public static void odeFixUnityRotation(int geomId) {
    UnityOdePINVOKE.odeFixUnityRotation(geomId);
  }

  public static void odeSetContactSoftCFM( float cfm ) {
    UnityOdePINVOKE.odeSetContactSoftCFM( cfm );
  }

  public static void odeSetFrictionCoefficient( float mu ) {
    UnityOdePINVOKE.odeSetFrictionCoefficient( mu );
  }

  /// <summary>
  /// Returns the native id of the new body; that int is the handle every odeBody* call here takes.
  /// </summary>
  public static int odeBodyCreate() {
    int ret = UnityOdePINVOKE.odeBodyCreate();
    return ret;
  }

  /// <summary>
  /// After this call the int id is just a number; nothing in managed code marks it as destroyed.
  /// </summary>
  public static void odeBodyDestroy( int bodyId ) {
    UnityOdePINVOKE.odeBodyDestroy( bodyId );
  }

  /// <summary>
  /// Position is passed as three floats rather than a Vector3 buffer, so this call allocates
  /// nothing.
  /// </summary>
  public static void odeBodySetPosition( int bodyId, float x, float y, float z ) {
    UnityOdePINVOKE.odeBodySetPosition( bodyId, x, y, z );
  }

  /// <summary>
  /// Needs its own buffer because the native quaternion is w-first. SizeOf(Quaternion) is 16 bytes,
  /// exactly the four floats that MarshalHelperWrite stores.
  /// </summary>
  public static bool odeBodySetQuaternion(int bodyId, UnityEngine.Quaternion q, bool breakOnErrors) {
    IntPtr nativeQ = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Quaternion)));
    MarshalHelperWrite(ref nativeQ, ref q);
    try {
      // Returning from inside try still runs the finally block first, so the buffer is freed
      // before the caller receives ret.
      bool ret = UnityOdePINVOKE.odeBodySetQuaternion(bodyId, nativeQ, breakOnErrors);
      return ret;
    } finally {
      System.Runtime.InteropServices.Marshal.FreeHGlobal(nativeQ);
    }
  }

  public static void odeBodySetLinearVel( int bodyId, float x, float y, float z ) {
    UnityOdePINVOKE.odeBodySetLinearVel( bodyId, x, y, z );
  }

  public static void odeBodySetAngularVel( int bodyId, float x, float y, float z ) {
    UnityOdePINVOKE.odeBodySetAngularVel( bodyId, x, y, z );
  }

  /// <summary>
  /// The native call returns a pointer to a Vector3-shaped block that the native side owns.
  /// PtrToStructure copies it, and this method frees nothing.
  /// </summary>
  public static UnityEngine.Vector3 odeBodyGetPosition( int bodyId ) {
    IntPtr posPtr = UnityOdePINVOKE.odeBodyGetPosition(bodyId);
    UnityEngine.Vector3 ret = (UnityEngine.Vector3) Marshal.PtrToStructure(posPtr, typeof(UnityEngine.Vector3));
    return ret;
  }

  /// <summary>
  /// As in odeBodyGetPosition, the pointer belongs to the native side and isn't freed here.
  /// MarshalHelperRead reads it in w, x, y, z order.
  /// </summary>
  public static UnityEngine.Quaternion odeBodyGetQuaternion( int bodyId ) {
    IntPtr quatPtr = UnityOdePINVOKE.odeBodyGetQuaternion(bodyId);
    UnityEngine.Quaternion ret;
    MarshalHelperRead(ref quatPtr, out ret);
    return ret;
  }

  /// <summary>
  /// Same read pattern as odeBodyGetPosition.
  /// </summary>
  public static UnityEngine.Vector3 odeBodyGetLinearVel( int bodyId ) {
    IntPtr velPtr = UnityOdePINVOKE.odeBodyGetLinearVel(bodyId);
    UnityEngine.Vector3 ret = (UnityEngine.Vector3) Marshal.PtrToStructure(velPtr, typeof(UnityEngine.Vector3));
    return ret;
  }

  /// <summary>
  /// Same read pattern as odeBodyGetPosition.
  /// </summary>
  public static UnityEngine.Vector3 odeBodyGetAngularVel( int bodyId ) {
    IntPtr angVelPtr = UnityOdePINVOKE.odeBodyGetAngularVel(bodyId);
    UnityEngine.Vector3 ret = (UnityEngine.Vector3) Marshal.PtrToStructure(angVelPtr, typeof(UnityEngine.Vector3));
    return ret;
  }

  /// <summary>
  /// Mass is a single float here. The odeMassSet* wrappers further down take shape sizes together
  /// with either a density or a total mass.
  /// </summary>
  public static void odeBodySetMass( int bodyId, float mass ) {
    UnityOdePINVOKE.odeBodySetMass( bodyId, mass );
  }

  public static float odeBodyGetMass( int bodyId ) {
    float ret = UnityOdePINVOKE.odeBodyGetMass( bodyId );
    return ret;
  }

  /// <summary>
  /// Vector3 is three consecutive floats x, y, z, so StructureToPtr can copy it to native memory
  /// without the reordering quaternions need. Passing false tells StructureToPtr that the fresh
  /// buffer holds no earlier structure to release first.
  /// </summary>
  public static void odeBodyAddForce( int bodyId, UnityEngine.Vector3 f ) {
    IntPtr fPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    System.Runtime.InteropServices.Marshal.StructureToPtr( f, fPtr, false );
    try {
      UnityOdePINVOKE.odeBodyAddForce( bodyId, fPtr );
    } finally {
      System.Runtime.InteropServices.Marshal.FreeHGlobal( fPtr );
    }
  }

  public static void odeBodyAddTorque( int bodyId, UnityEngine.Vector3 f ) {
    IntPtr fPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    System.Runtime.InteropServices.Marshal.StructureToPtr( f, fPtr, false );
    try {
      UnityOdePINVOKE.odeBodyAddTorque( bodyId, fPtr );
    } finally {
      System.Runtime.InteropServices.Marshal.FreeHGlobal( fPtr );
    }
  }

  /// <summary>
  /// Same marshalling as odeBodyAddForce; only the native entry point differs.
  /// </summary>
  public static void odeBodyAddRelForce( int bodyId, UnityEngine.Vector3 f ) {
    IntPtr fPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    System.Runtime.InteropServices.Marshal.StructureToPtr( f, fPtr, false );
    try {
      UnityOdePINVOKE.odeBodyAddRelForce( bodyId, fPtr );
    } finally {
      System.Runtime.InteropServices.Marshal.FreeHGlobal( fPtr );
    }
  }

  public static void odeBodyAddRelTorque( int bodyId, UnityEngine.Vector3 f ) {
    IntPtr fPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    System.Runtime.InteropServices.Marshal.StructureToPtr( f, fPtr, false );
    try {
      UnityOdePINVOKE.odeBodyAddRelTorque( bodyId, fPtr );
    } finally {
      System.Runtime.InteropServices.Marshal.FreeHGlobal( fPtr );
    }
  }

  /// <summary>
  /// Uses two separate 12-byte buffers, one for the force f and one for the point p, and frees both
  /// in the finally block.
  /// </summary>
  public static void odeBodyAddForceAtPos( int bodyId, UnityEngine.Vector3 f, UnityEngine.Vector3 p ) {
    IntPtr fPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    System.Runtime.InteropServices.Marshal.StructureToPtr( f, fPtr, false );
    IntPtr pPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    System.Runtime.InteropServices.Marshal.StructureToPtr( p, pPtr, false );
    try {
      UnityOdePINVOKE.odeBodyAddForceAtPos( bodyId, fPtr, pPtr );
    } finally {
      System.Runtime.InteropServices.Marshal.FreeHGlobal( fPtr );
      System.Runtime.InteropServices.Marshal.FreeHGlobal( pPtr );
    }
  }

  /// <summary>
  /// Same two-buffer pattern as odeBodyAddForceAtPos, calling a different entry point.
  /// </summary>
  public static void odeBodyAddForceAtRelPos( int bodyId, UnityEngine.Vector3 f, UnityEngine.Vector3 p ) {
    IntPtr fPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    System.Runtime.InteropServices.Marshal.StructureToPtr( f, fPtr, false );
    IntPtr pPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    System.Runtime.InteropServices.Marshal.StructureToPtr( p, pPtr, false );
    try {
      UnityOdePINVOKE.odeBodyAddForceAtRelPos( bodyId, fPtr, pPtr );
    } finally {
      System.Runtime.InteropServices.Marshal.FreeHGlobal( fPtr );
      System.Runtime.InteropServices.Marshal.FreeHGlobal( pPtr );
    }
  }

  public static void odeBodyAddRelForceAtPos( int bodyId, UnityEngine.Vector3 f, UnityEngine.Vector3 p ) {
    IntPtr fPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    System.Runtime.InteropServices.Marshal.StructureToPtr( f, fPtr, false );
    IntPtr pPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    System.Runtime.InteropServices.Marshal.StructureToPtr( p, pPtr, false );
    try {
      UnityOdePINVOKE.odeBodyAddRelForceAtPos( bodyId, fPtr, pPtr );
    } finally {
      System.Runtime.InteropServices.Marshal.FreeHGlobal( fPtr );
      System.Runtime.InteropServices.Marshal.FreeHGlobal( pPtr );
    }
  }

  public static void odeBodyAddRelForceAtRelPos( int bodyId, UnityEngine.Vector3 f, UnityEngine.Vector3 p ) {
    IntPtr fPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    System.Runtime.InteropServices.Marshal.StructureToPtr( f, fPtr, false );
    IntPtr pPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    System.Runtime.InteropServices.Marshal.StructureToPtr( p, pPtr, false );
    try {
      UnityOdePINVOKE.odeBodyAddRelForceAtRelPos( bodyId, fPtr, pPtr );
    } finally {
      System.Runtime.InteropServices.Marshal.FreeHGlobal( fPtr );
      System.Runtime.InteropServices.Marshal.FreeHGlobal( pPtr );
    }
  }

  /// <summary>
  /// Same single-buffer pattern as odeBodyAddForce, calling the set entry point instead of the add
  /// one.
  /// </summary>
  public static void odeBodySetForce( int bodyId, UnityEngine.Vector3 f ) {
    IntPtr fPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    System.Runtime.InteropServices.Marshal.StructureToPtr( f, fPtr, false );
    try {
      UnityOdePINVOKE.odeBodySetForce( bodyId, fPtr );
    } finally {
      System.Runtime.InteropServices.Marshal.FreeHGlobal( fPtr );
    }
  }

  public static void odeBodySetTorque( int bodyId, UnityEngine.Vector3 f ) {
    IntPtr fPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    System.Runtime.InteropServices.Marshal.StructureToPtr( f, fPtr, false );
    try {
      UnityOdePINVOKE.odeBodySetTorque( bodyId, fPtr );
    } finally {
      System.Runtime.InteropServices.Marshal.FreeHGlobal( fPtr );
    }
  }

  /// <summary>
  /// Reads through a native-owned pointer, as odeBodyGetPosition does; nothing is freed here.
  /// </summary>
  public static UnityEngine.Vector3 odeBodyGetForce( int bodyId ) {
    IntPtr forcePtr = UnityOdePINVOKE.odeBodyGetForce(bodyId);
    UnityEngine.Vector3 ret = (UnityEngine.Vector3) Marshal.PtrToStructure(forcePtr, typeof(UnityEngine.Vector3));
    return ret;
  }

  public static UnityEngine.Vector3 odeBodyGetTorque( int bodyId ) {
    IntPtr torquePtr = UnityOdePINVOKE.odeBodyGetTorque(bodyId);
    UnityEngine.Vector3 ret = (UnityEngine.Vector3) Marshal.PtrToStructure(torquePtr, typeof(UnityEngine.Vector3));
    return ret;
  }

  /// <summary>
  /// Returns the native bool unchanged. odeBodyIsKinematic asks the native side afresh on each
  /// call.
  /// </summary>
  public static bool odeBodySetDynamic( int bodyId ) {
    bool ret = UnityOdePINVOKE.odeBodySetDynamic( bodyId );
    return ret;
  }

  public static bool odeBodySetKinematic( int bodyId ) {
    bool ret = UnityOdePINVOKE.odeBodySetKinematic( bodyId );
    return ret;
  }

  public static bool odeBodyIsKinematic( int bodyId ) {
    bool ret = UnityOdePINVOKE.odeBodyIsKinematic( bodyId );
    return ret;
  }

  public static void odeGeomDestroy( int geomId ) {
    UnityOdePINVOKE.odeGeomDestroy( geomId );
  }

  /// <summary>
  /// Links a geom id to a body id and returns the native bool as is. odeGeomGetBody reads the link
  /// back as an int id.
  /// </summary>
  public static bool odeGeomSetBody( int geomId, int bodyId ) {
    bool ret = UnityOdePINVOKE.odeGeomSetBody( geomId, bodyId );
    return ret;
  }

  public static int odeGeomGetBody( int geomId ) {
    int ret = UnityOdePINVOKE.odeGeomGetBody( geomId );
    return ret;
  }

  public static void odeGeomSetPosition( int geomId, float x, float y, float z ) {
    UnityOdePINVOKE.odeGeomSetPosition( geomId, x, y, z );
  }

  /// <summary>
  /// Same w-first marshalling as odeBodySetQuaternion, but the native call returns nothing and
  /// takes no breakOnErrors flag.
  /// </summary>
  public static void odeGeomSetQuaternion(int geomId, UnityEngine.Quaternion q) {
    IntPtr nativeQ = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Quaternion)));
    MarshalHelperWrite(ref nativeQ, ref q);
    try {
      UnityOdePINVOKE.odeGeomSetQuaternion(geomId, nativeQ);
    } finally {
      System.Runtime.InteropServices.Marshal.FreeHGlobal(nativeQ);
    }
  }

  /// <summary>
  /// Reads through a native-owned pointer, as odeBodyGetPosition does.
  /// </summary>
  public static UnityEngine.Vector3 odeGeomGetPosition( int geomId ) {
    IntPtr posPtr = UnityOdePINVOKE.odeGeomGetPosition(geomId);
    UnityEngine.Vector3 ret = (UnityEngine.Vector3) Marshal.PtrToStructure(posPtr, typeof(UnityEngine.Vector3));
    return ret;
  }

  /// <summary>
  /// odeBodyGetQuaternion receives a pointer to native memory, but this method instead gives the
  /// native call a 16-byte scratch buffer to fill. The finally block reads it back w-first and then
  /// frees it.
  /// </summary>
  public static void odeGeomGetQuaternion(int geomId, out UnityEngine.Quaternion result) {
    IntPtr resultPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnityEngine.Quaternion)));
    try {
      UnityOdePINVOKE.odeGeomGetQuaternion(geomId, resultPtr);
    } finally {
      MarshalHelperRead(ref resultPtr, out result);
      Marshal.FreeHGlobal(resultPtr);
    }
  }

  public static void odeGeomSetOffsetWorldPosition( int geomId, float x, float y, float z ) {
    UnityOdePINVOKE.odeGeomSetOffsetWorldPosition( geomId, x, y, z );
  }

  /// <summary>
  /// Category and collide masks are 32-bit uints forwarded unchanged. odeRaycast and odeRaycastGeom
  /// take masks of the same type.
  /// </summary>
  public static void odeGeomSetCategoryBits( int geomId, uint bits ) {
    UnityOdePINVOKE.odeGeomSetCategoryBits( geomId, bits );
  }

  public static void odeGeomSetCollideBits( int geomId, uint bits ) {
    UnityOdePINVOKE.odeGeomSetCollideBits( geomId, bits );
  }

  public static uint odeGeomGetCategoryBits( int geomId ) {
    uint ret = UnityOdePINVOKE.odeGeomGetCategoryBits( geomId );
    return ret;
  }

  public static uint odeGeomGetCollideBits( int geomId ) {
    uint ret = UnityOdePINVOKE.odeGeomGetCollideBits( geomId );
    return ret;
  }

  /// <summary>
  /// Takes no space id, while odeCreatePlane and odeCreateCapsule do. The returned int is the geom
  /// id that the odeGeom* calls take.
  /// </summary>
  public static int odeCreateSphere( float radius ) {
    int ret = UnityOdePINVOKE.odeCreateSphere( radius );
    return ret;
  }

  public static void odeGeomSphereSetRadius( int geomId, float radius ) {
    UnityOdePINVOKE.odeGeomSphereSetRadius( geomId, radius );
  }

  public static float odeGeomSphereGetRadius( int geomId ) {
    float ret = UnityOdePINVOKE.odeGeomSphereGetRadius( geomId );
    return ret;
  }

  /// <summary>
  /// Returns the native float for the point (x, y, z). Boxes, planes and capsules have matching
  /// calls.
  /// </summary>
  public static float dGeomSpherePointDepth( int geomId, float x, float y, float z ) {
    float ret = UnityOdePINVOKE.dGeomSpherePointDepth( geomId, x, y, z );
    return ret;
  }

  public static int odeCreateBox( float lx, float ly, float lz ) {
    int ret = UnityOdePINVOKE.odeCreateBox( lx, ly, lz );
    return ret;
  }

  public static void odeGeomBoxSetLengths( int geomId, float lx, float ly, float lz ) {
    UnityOdePINVOKE.odeGeomBoxSetLengths( geomId, lx, ly, lz );
  }

  /// <summary>
  /// Primitive out floats are marshalled by reference directly, so no unmanaged buffer is needed.
  /// </summary>
  public static void odeGeomBoxGetLengths( int geomId, out float lx, out float ly, out float lz ) {
    UnityOdePINVOKE.odeGeomBoxGetLengths( geomId, out lx, out ly, out lz );
  }

  public static float dGeomBoxPointDepth( int geomId, float x, float y, float z ) {
    float ret = UnityOdePINVOKE.dGeomBoxPointDepth( geomId, x, y, z );
    return ret;
  }

  /// <summary>
  /// The four plane coefficients are forwarded unchanged, along with spaceId.
  /// </summary>
  public static int odeCreatePlane( int spaceId, float a, float b, float c, float d ) {
    int ret = UnityOdePINVOKE.odeCreatePlane( spaceId, a, b, c, d );
    return ret;
  }

  public static void odeGeomPlaneSetParams( int geomId, float a, float b, float c, float d ) {
    UnityOdePINVOKE.odeGeomPlaneSetParams( geomId, a, b, c, d );
  }

  public static float odeGeomPlanePointDepth( int geomId, float x, float y, float z ) {
    float ret = UnityOdePINVOKE.odeGeomPlanePointDepth( geomId, x, y, z );
    return ret;
  }

  /// <summary>
  /// heightData goes across as a raw pointer, and widthSamples and depthSamples are passed
  /// separately. Nothing here ties the pointer's length to those counts.
  /// </summary>
  public static int odeCreateHeightfield( SWIGTYPE_p_float heightData, float width, float depth, int widthSamples, int depthSamples, float scale, float offset, float thickness, int wrap ) {
    int ret = UnityOdePINVOKE.odeCreateHeightfield( SWIGTYPE_p_float.getCPtr( heightData ), width, depth, widthSamples, depthSamples, scale, offset, thickness, wrap );
    return ret;
  }

  public static int odeCreateCapsule( int spaceId, float radius, float length ) {
    int ret = UnityOdePINVOKE.odeCreateCapsule( spaceId, radius, length );
    return ret;
  }

  public static void odeGeomCapsuleSetParams( int geomId, float radius, float length ) {
    UnityOdePINVOKE.odeGeomCapsuleSetParams( geomId, radius, length );
  }

  /// <summary>
  /// Both values come back through out floats, with no buffer.
  /// </summary>
  public static void odeGeomCapsuleGetParams( int geomId, out float radius, out float length ) {
    UnityOdePINVOKE.odeGeomCapsuleGetParams( geomId, out radius, out length );
  }

  public static float odeGeomCapsulePointDepth( int geomId, float x, float y, float z ) {
    float ret = UnityOdePINVOKE.odeGeomCapsulePointDepth( geomId, x, y, z );
    return ret;
  }

  /// <summary>
  /// Each joint creator takes no arguments and returns an int joint id. Bodies are bound through
  /// odeJointAttach.
  /// </summary>
  public static int odeJointCreateBall() {
    int ret = UnityOdePINVOKE.odeJointCreateBall();
    return ret;
  }

  public static int odeJointCreateHinge() {
    int ret = UnityOdePINVOKE.odeJointCreateHinge();
    return ret;
  }

  public static int odeJointCreateSlider() {
    int ret = UnityOdePINVOKE.odeJointCreateSlider();
    return ret;
  }

  public static int odeJointCreateUniversal() {
    int ret = UnityOdePINVOKE.odeJointCreateUniversal();
    return ret;
  }


  public static int odeJointCreateHinge2() {
    int ret = UnityOdePINVOKE.odeJointCreateHinge2();
    return ret;
  }

  public static int odeJointCreatePR() {
    int ret = UnityOdePINVOKE.odeJointCreatePR();
    return ret;
  }

  public static int odeJointCreatePU() {
    int ret = UnityOdePINVOKE.odeJointCreatePU();
    return ret;
  }

  public static int odeJointCreatePiston() {
    int ret = UnityOdePINVOKE.odeJointCreatePiston();
    return ret;
  }

  public static int odeJointCreateFixed() {
    int ret = UnityOdePINVOKE.odeJointCreateFixed();
    return ret;
  }

  public static int odeJointCreateAMotor() {
    int ret = UnityOdePINVOKE.odeJointCreateAMotor();
    return ret;
  }

  public static int odeJointCreateLMotor() {
    int ret = UnityOdePINVOKE.odeJointCreateLMotor();
    return ret;
  }

  public static int odeJointCreatePlane2D() {
    int ret = UnityOdePINVOKE.odeJointCreatePlane2D();
    return ret;
  }

  /// <summary>
  /// Both body ids are forwarded unchanged, with no check here.
  /// </summary>
  public static void odeJointAttach( int jointId, int bodyId1, int bodyId2 ) {
    UnityOdePINVOKE.odeJointAttach( jointId, bodyId1, bodyId2 );
  }

  /// <summary>
  /// The joint type comes back as an int code, not as a managed enum.
  /// </summary>
  public static int odeJointGetType(int jointId) {
    int ret = UnityOdePINVOKE.odeJointGetType(jointId);
    return ret;
  }

  /// <summary>
  /// index is forwarded as is to pick one of the joint's bodies; its valid range is decided on the
  /// native side.
  /// </summary>
  public static int odeJointGetBody( int jointId, int index ) {
    int ret = UnityOdePINVOKE.odeJointGetBody( jointId, index );
    return ret;
  }


  public static void odeJointSetBallAnchor( int jointId, float x, float y, float z ) {
    UnityOdePINVOKE.odeJointSetBallAnchor( jointId, x, y, z );
  }

  /// <summary>
  /// As with the other out-float getters, the three components come straight back through the
  /// p/invoke call.
  /// </summary>
  public static void odeJointGetBallAnchor( int jointId, out float x, out float y, out float z) {
    UnityOdePINVOKE.odeJointGetBallAnchor(jointId, out x, out y, out z);
  }

  /// <summary>
  /// A second out-float getter for the same joint, served by a separate native entry point.
  /// </summary>
  public static void odeJointGetBallAnchor2( int jointId, out float x, out float y, out float z ) {
    UnityOdePINVOKE.odeJointGetBallAnchor2(jointId, out x, out y, out z);
  }


  public static void odeJointSetHingeAnchor( int jointId, float x, float y, float z ) {
    UnityOdePINVOKE.odeJointSetHingeAnchor( jointId, x, y, z );
  }

  public static void odeJointSetHingeAxis( int jointId, float x, float y, float z ) {
    UnityOdePINVOKE.odeJointSetHingeAxis( jointId, x, y, z );
  }

  public static void odeJointGetHingeAnchor( int jointId, out float x, out float y, out float z ) {
    UnityOdePINVOKE.odeJointGetHingeAnchor(jointId, out x, out y, out z);
  }

  public static void odeJointGetHingeAnchor2( int jointId, out float x, out float y, out float z ) {
    UnityOdePINVOKE.odeJointGetHingeAnchor2(jointId, out x, out y, out z);
  }

  public static void odeJointGetHingeAxis( int jointId, out float x, out float y, out float z ) {
    UnityOdePINVOKE.odeJointGetHingeAxis(jointId, out x, out y, out z);
  }

  public static float odeJointGetHingeAngle( int jointId ) {
    float ret = UnityOdePINVOKE.odeJointGetHingeAngle( jointId );
    return ret;
  }

  public static float odeJointGetHingeAngleRate( int jointId ) {
    float ret = UnityOdePINVOKE.odeJointGetHingeAngleRate( jointId );
    return ret;
  }

  /// <summary>
  /// Each rotation gets its own 16-byte w-first buffer. Both buffers are freed after the native
  /// call, and ret is kept from inside the try.
  /// </summary>
  public static float odeJointGetHingeAngleFromBodyRotations(int jointId, UnityEngine.Quaternion q1, UnityEngine.Quaternion q2) {
    IntPtr nativeQ1 = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Quaternion)));
    MarshalHelperWrite(ref nativeQ1, ref q1);
    IntPtr nativeQ2 = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Quaternion)));
    MarshalHelperWrite(ref nativeQ2, ref q2);
    try {
      float ret = UnityOdePINVOKE.odeJointGetHingeAngleFromBodyRotations(jointId, nativeQ1, nativeQ2);
      return ret;
    } finally {
      System.Runtime.InteropServices.Marshal.FreeHGlobal(nativeQ1);
      System.Runtime.InteropServices.Marshal.FreeHGlobal(nativeQ2);
    }
  }


  /// <summary>
  /// mode is an int code forwarded unchanged; odeJointGetAMotorMode reads it back the same way.
  /// </summary>
  public static void odeJointSetAMotorMode( int jointId, int mode ) {
    UnityOdePINVOKE.odeJointSetAMotorMode( jointId, mode );
  }

  public static int odeJointGetAMotorMode( int jointId ) {
    int ret = UnityOdePINVOKE.odeJointGetAMotorMode( jointId );
    return ret;
  }

  public static void odeJointSetAMotorNumAxes( int jointId, int num )
  {
    UnityOdePINVOKE.odeJointSetAMotorNumAxes( jointId, num );
  }

  public static int odeJointGetAMotorNumAxes( int jointId )
  {
    int ret = UnityOdePINVOKE.odeJointGetAMotorNumAxes( jointId );
    return ret;
  }

  /// <summary>
  /// anum and rel are ints forwarded as is, along with the three axis components.
  /// </summary>
  public static void odeJointSetAMotorAxis( int jointId, int anum, int rel, float x, float y, float z ) {
    UnityOdePINVOKE.odeJointSetAMotorAxis( jointId, anum, rel, x, y, z );
  }

  public static void odeJointGetAMotorAxis(int jointId, int anum, out float x, out float y, out float z) {
    UnityOdePINVOKE.odeJointGetAMotorAxis(jointId, anum, out x, out y, out z);
  }

  public static int odeJointGetAMotorAxisRel( int jointId, int anum ) {
    int ret = UnityOdePINVOKE.odeJointGetAMotorAxisRel( jointId, anum );
    return ret;
  }

  public static void odeJointSetAMotorAngle( int jointId, int anum, float angle ) {
    UnityOdePINVOKE.odeJointSetAMotorAngle( jointId, anum, angle );
  }

  public static float odeJointGetAMotorAngle( int jointId, int anum ) {
    float ret = UnityOdePINVOKE.odeJointGetAMotorAngle( jointId, anum );
    return ret;
  }

  public static float odeJointGetAMotorAngleRate( int jointId, int anum ) {
    float ret = UnityOdePINVOKE.odeJointGetAMotorAngleRate( jointId, anum );
    return ret;
  }

  /// <summary>
  /// Uses three unmanaged buffers: two w-first quaternions as input and one Vector3 for output. The
  /// finally block frees the inputs, then copies the result out and frees it, so result is assigned
  /// even if the native call throws.
  /// </summary>
  public static void odeJointGetAMotorAnglesFromBodyRotations( int jointId, UnityEngine.Quaternion q1, UnityEngine.Quaternion q2, out UnityEngine.Vector3 result ) {
    IntPtr nativeQ1 = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Quaternion)));
    MarshalHelperWrite(ref nativeQ1, ref q1);
    IntPtr nativeQ2 = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnityEngine.Quaternion)));
    MarshalHelperWrite(ref nativeQ2, ref q2);
    IntPtr resultPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    try {
      UnityOdePINVOKE.odeJointGetAMotorAnglesFromBodyRotations(jointId, nativeQ1, nativeQ2, resultPtr);
    } finally {
      System.Runtime.InteropServices.Marshal.FreeHGlobal(nativeQ1);
      System.Runtime.InteropServices.Marshal.FreeHGlobal(nativeQ2);
      result = (UnityEngine.Vector3)Marshal.PtrToStructure(resultPtr, typeof(UnityEngine.Vector3));
      Marshal.FreeHGlobal(resultPtr);
    }
  }

  /// <summary>
  /// Every Set*Param wrapper takes an int parameter code and a float. The code is passed through
  /// untranslated, so its meaning is fixed on the native side.
  /// </summary>
  public static void odeJointSetBallParam( int jointId, int parameter, float value ) {
    UnityOdePINVOKE.odeJointSetBallParam( jointId, parameter, value );
  }

  public static void odeJointSetHingeParam( int jointId, int parameter, float value ) {
    UnityOdePINVOKE.odeJointSetHingeParam( jointId, parameter, value );
  }

  public static void odeJointSetSliderParam( int jointId, int parameter, float value ) {
    UnityOdePINVOKE.odeJointSetSliderParam( jointId, parameter, value );
  }

  public static void odeJointSetHinge2Param( int jointId, int parameter, float value ) {
    UnityOdePINVOKE.odeJointSetHinge2Param( jointId, parameter, value );
  }

  public static void odeJointSetUniversalParam( int jointId, int parameter, float value ) {
    UnityOdePINVOKE.odeJointSetUniversalParam( jointId, parameter, value );
  }

  public static void odeJointSetAMotorParam( int jointId, int parameter, float value ) {
    UnityOdePINVOKE.odeJointSetAMotorParam( jointId, parameter, value );
  }

  public static void odeJointSetLMotorParam( int jointId, int parameter, float value )
  {
    UnityOdePINVOKE.odeJointSetLMotorParam( jointId, parameter, value );
  }

  public static void odeJointSetPRParam( int jointId, int parameter, float value )
  {
    UnityOdePINVOKE.odeJointSetPRParam( jointId, parameter, value );
  }

  public static void odeJointSetPUParam( int jointId, int parameter, float value )
  {
    UnityOdePINVOKE.odeJointSetPUParam( jointId, parameter, value );
  }

  public static void odeJointSetPistonParam( int jointId, int parameter, float value )
  {
    UnityOdePINVOKE.odeJointSetPistonParam( jointId, parameter, value );
  }

  /// <summary>
  /// The getter counterpart of the Set*Param family, using the same untranslated parameter code.
  /// </summary>
  public static float odeJointGetBallParam( int jointId, int parameter ) {
    float ret = UnityOdePINVOKE.odeJointGetBallParam( jointId, parameter );
    return ret;
  }

  public static float odeJointGetHingeParam( int jointId, int parameter ) {
    float ret = UnityOdePINVOKE.odeJointGetHingeParam( jointId, parameter );
    return ret;
  }

  public static float odeJointGetSliderParam( int jointId, int parameter ) {
    float ret = UnityOdePINVOKE.odeJointGetSliderParam( jointId, parameter );
    return ret;
  }

  public static float odeJointGetHinge2Param( int jointId, int parameter ) {
    float ret = UnityOdePINVOKE.odeJointGetHinge2Param( jointId, parameter );
    return ret;
  }

  public static float odeJointGetUniversalParam( int jointId, int parameter ) {
    float ret = UnityOdePINVOKE.odeJointGetUniversalParam( jointId, parameter );
    return ret;
  }

  public static float odeJointGetAMotorParam( int jointId, int parameter ) {
    float ret = UnityOdePINVOKE.odeJointGetAMotorParam( jointId, parameter );
    return ret;
  }

  public static float odeJointGetLMotorParam( int jointId, int parameter )
  {
    float ret = UnityOdePINVOKE.odeJointGetLMotorParam( jointId, parameter );
    return ret;
  }

  public static float odeJointGetPRParam( int jointId, int parameter )
  {
    float ret = UnityOdePINVOKE.odeJointGetPRParam( jointId, parameter );
    return ret;
  }

  public static float odeJointGetPUParam( int jointId, int parameter )
  {
    float ret = UnityOdePINVOKE.odeJointGetPUParam( jointId, parameter );
    return ret;
  }

  public static float odeJointGetPistonParam( int jointId, int parameter )
  {
    float ret = UnityOdePINVOKE.odeJointGetPistonParam( jointId, parameter );
    return ret;
  }


  public static void odeJointAddHingeTorque( int jointId, float torque ) {
    UnityOdePINVOKE.odeJointAddHingeTorque( jointId, torque );
  }

  /// <summary>
  /// Both torques are forwarded together in one call.
  /// </summary>
  public static void odeJointAddUniversalTorques( int jointId, float torque1, float torque2 ) {
    UnityOdePINVOKE.odeJointAddUniversalTorques( jointId, torque1, torque2 );
  }

  public static void odeJointAddSliderForce( int jointId, float force ) {
    UnityOdePINVOKE.odeJointAddSliderForce( jointId, force );
  }

  public static void odeJointAddHinge2Torques( int jointId, float torque1, float torque2 ) {
    UnityOdePINVOKE.odeJointAddHinge2Torques( jointId, torque1, torque2 );
  }

  public static void odeJointAddAMotorTorques( int jointId, float torque1, float torque2, float torque3 )
  {
    UnityOdePINVOKE.odeJointAddAMotorTorques( jointId, torque1, torque2, torque3 );
  }


  /// <summary>
  /// All three limits are forwarded together in a single call.
  /// </summary>
  public static void odeJointSetFmax(int jointId, float fmax1, float fmax2, float fmax3) {
    UnityOdePINVOKE.odeJointSetFmax(jointId, fmax1, fmax2, fmax3);
  }

  /// <summary>
  /// Same scratch-buffer read as odeBodyGetAccumulatedForce.
  /// </summary>
  public static void odeJointGetMotorAnglesDegrees(int jointId, out UnityEngine.Vector3 result) {
    IntPtr resultPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    try {
      UnityOdePINVOKE.odeJointGetMotorAnglesDegrees(jointId, resultPtr);
    } finally {
      result = (UnityEngine.Vector3)Marshal.PtrToStructure(resultPtr, typeof(UnityEngine.Vector3));
      Marshal.FreeHGlobal(resultPtr);
    }
  }

  /// <summary>
  /// The three velocities reach the native side exactly as given; no conversion happens here.
  /// </summary>
  public static void odeJointSetAMotorVelocitiesDegreesPerSecond(int jointId, float vel1, float vel2, float vel3) {
    UnityOdePINVOKE.odeJointSetAMotorVelocitiesDegreesPerSecond(jointId, vel1, vel2, vel3);
  }

  /// <summary>
  /// jointIds and velocities go across as raw pointers, with nJoints as the only count. Nothing
  /// here checks their lengths against nJoints.
  /// </summary>
  public static void clampControlVelocitiesAtStops(int nJoints, SWIGTYPE_p_int jointIds, SWIGTYPE_p_float velocities) {
    UnityOdePINVOKE.clampControlVelocitiesAtStops(nJoints, SWIGTYPE_p_int.getCPtr(jointIds), SWIGTYPE_p_float.getCPtr(velocities));
  }

  public static void setMotorVelocities(int nJoints, SWIGTYPE_p_int jointIds, SWIGTYPE_p_float velocities) {
    UnityOdePINVOKE.setMotorVelocities(nJoints, SWIGTYPE_p_int.getCPtr(jointIds), SWIGTYPE_p_float.getCPtr(velocities));
  }

  /// <summary>
  /// Each shape has a density form and a Total form that takes the whole mass instead. The sizes
  /// are forwarded unchanged.
  /// </summary>
  public static void odeMassSetSphere(int bodyId, float density, float radius) {
    UnityOdePINVOKE.odeMassSetSphere(bodyId, density, radius);
  }

  public static void odeMassSetSphereTotal(int bodyId, float total_mass, float radius) {
    UnityOdePINVOKE.odeMassSetSphereTotal(bodyId, total_mass, radius);
  }

  public static void odeMassSetCapsule(int bodyId, float density, float radius, float length) {
    UnityOdePINVOKE.odeMassSetCapsule(bodyId, density, radius, length);
  }

  public static void odeMassSetCapsuleTotal(int bodyId, float total_mass, float radius, float length) {
    UnityOdePINVOKE.odeMassSetCapsuleTotal(bodyId, total_mass, radius, length);
  }

  public static void odeMassSetCylinder(int bodyId, float density, float radius, float length) {
    UnityOdePINVOKE.odeMassSetCylinder(bodyId, density, radius, length);
  }

  public static void odeMassSetCylinderTotal(int bodyId, float total_mass, float radius, float length) {
    UnityOdePINVOKE.odeMassSetCylinderTotal(bodyId, total_mass, radius, length);
  }

  public static void odeMassSetBox(int bodyId, float density, float lx, float ly, float lz) {
    UnityOdePINVOKE.odeMassSetBox(bodyId, density, lx, ly, lz);
  }

  public static void odeMassSetBoxTotal(int bodyId, float total_mass, float lx, float ly, float lz) {
    UnityOdePINVOKE.odeMassSetBoxTotal(bodyId, total_mass, lx, ly, lz);
  }

  /// <summary>
  /// Takes a body id and returns the native float unchanged.
  /// </summary>
  public static float odeGetMaxContactSpeed(int bodyId) {
    float ret = UnityOdePINVOKE.odeGetMaxContactSpeed(bodyId);
    return ret;
  }

  public static void odeWorldSetGravity( float x, float y, float z ) {
    UnityOdePINVOKE.odeWorldSetGravity( x, y, z );
  }

  /// <summary>
  /// A world-wide setting with no id: one float, forwarded unchanged.
  /// </summary>
  public static void odeWorldSetCFM( float cfm ) {
    UnityOdePINVOKE.odeWorldSetCFM( cfm );
  }

  public static void odeWorldSetERP( float erp ) {
    UnityOdePINVOKE.odeWorldSetERP( erp );
  }

  public static void odeWorldSetContactMaxCorrectingVel( float vel ) {
    UnityOdePINVOKE.odeWorldSetContactMaxCorrectingVel( vel );
  }

  public static void odeWorldSetContactSurfaceLayer( float depth ) {
    UnityOdePINVOKE.odeWorldSetContactSurfaceLayer( depth );
  }

  public static int odeGetContactCount() {
    int ret = UnityOdePINVOKE.odeGetContactCount();
    return ret;
  }

  /// <summary>
  /// index is forwarded without any range check against odeGetContactCount.
  /// </summary>
  public static void odeGetContactInfo( int index, out int body1Id, out int body2Id, out UnityEngine.Vector3 out_pos, out UnityEngine.Vector3 out_normal, out UnityEngine.Vector3 out_vel ) {
    IntPtr out_posPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    IntPtr out_normalPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    IntPtr out_velPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    try {
      UnityOdePINVOKE.odeGetContactInfo(index, out body1Id, out body2Id, out_posPtr, out_normalPtr, out_velPtr);
    } finally {
      // Each of the three buffers is copied out and freed in turn, so every out vector is set even
      // when the native call throws.
      out_pos = (UnityEngine.Vector3)Marshal.PtrToStructure(out_posPtr, typeof(UnityEngine.Vector3));
      Marshal.FreeHGlobal(out_posPtr);
      out_normal = (UnityEngine.Vector3)Marshal.PtrToStructure(out_normalPtr, typeof(UnityEngine.Vector3));
      Marshal.FreeHGlobal(out_normalPtr);
      out_vel = (UnityEngine.Vector3)Marshal.PtrToStructure(out_velPtr, typeof(UnityEngine.Vector3));
      Marshal.FreeHGlobal(out_velPtr);
    }
  }

  /// <summary>
  /// out_depth comes back directly through the p/invoke call, while out_pos needs a buffer. That
  /// buffer isn't zeroed first, and out_pos is copied from it whatever int the call returns.
  /// </summary>
  public static int odeRaycast(float px, float py, float pz, float dx, float dy, float dz, float length, out UnityEngine.Vector3 out_pos, out float out_depth, uint collideBits, uint categoryBits) {
    IntPtr out_posPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    try {
      int ret = UnityOdePINVOKE.odeRaycast__SWIG_0(px, py, pz, dx, dy, dz, length, out_posPtr, out out_depth, collideBits, categoryBits);
      return ret;
    } finally {
      out_pos = (UnityEngine.Vector3)Marshal.PtrToStructure(out_posPtr, typeof(UnityEngine.Vector3));
      Marshal.FreeHGlobal(out_posPtr);
    }
  }

  /// <summary>
  /// Same as the fuller overload but without categoryBits, and it calls a separate native entry
  /// point.
  /// </summary>
  public static int odeRaycast(float px, float py, float pz, float dx, float dy, float dz, float length, out UnityEngine.Vector3 out_pos, out float out_depth, uint collideBits) {
    IntPtr out_posPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    try {
      int ret = UnityOdePINVOKE.odeRaycast__SWIG_1(px, py, pz, dx, dy, dz, length, out_posPtr, out out_depth, collideBits);
      return ret;
    } finally {
      out_pos = (UnityEngine.Vector3)Marshal.PtrToStructure(out_posPtr, typeof(UnityEngine.Vector3));
      Marshal.FreeHGlobal(out_posPtr);
    }
  }

  /// <summary>
  /// Takes no masks at all. Any default filtering is left to the native entry point.
  /// </summary>
  public static int odeRaycast(float px, float py, float pz, float dx, float dy, float dz, float length, out UnityEngine.Vector3 out_pos, out float out_depth) {
    IntPtr out_posPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    try {
      int ret = UnityOdePINVOKE.odeRaycast__SWIG_2(px, py, pz, dx, dy, dz, length, out_posPtr, out out_depth);
      return ret;
    } finally {
      out_pos = (UnityEngine.Vector3)Marshal.PtrToStructure(out_posPtr, typeof(UnityEngine.Vector3));
      Marshal.FreeHGlobal(out_posPtr);
    }
  }

  /// <summary>
  /// Same buffer handling as odeRaycast, but the native result is a bool.
  /// </summary>
  public static bool odeRaycastGeom(float px, float py, float pz, float dx, float dy, float dz, float length, out UnityEngine.Vector3 out_pos, out float out_depth, uint collideBits, uint categoryBits) {
    IntPtr out_posPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    try {
      bool ret = UnityOdePINVOKE.odeRaycastGeom__SWIG_0(px, py, pz, dx, dy, dz, length, out_posPtr, out out_depth, collideBits, categoryBits);
      return ret;
    } finally {
      out_pos = (UnityEngine.Vector3)Marshal.PtrToStructure(out_posPtr, typeof(UnityEngine.Vector3));
      Marshal.FreeHGlobal(out_posPtr);
    }
  }

  public static bool odeRaycastGeom(float px, float py, float pz, float dx, float dy, float dz, float length, out UnityEngine.Vector3 out_pos, out float out_depth, uint collideBits) {
    IntPtr out_posPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    try {
      bool ret = UnityOdePINVOKE.odeRaycastGeom__SWIG_1(px, py, pz, dx, dy, dz, length, out_posPtr, out out_depth, collideBits);
      return ret;
    } finally {
      out_pos = (UnityEngine.Vector3)Marshal.PtrToStructure(out_posPtr, typeof(UnityEngine.Vector3));
      Marshal.FreeHGlobal(out_posPtr);
    }
  }

  public static bool odeRaycastGeom(float px, float py, float pz, float dx, float dy, float dz, float length, out UnityEngine.Vector3 out_pos, out float out_depth) {
    IntPtr out_posPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    try {
      bool ret = UnityOdePINVOKE.odeRaycastGeom__SWIG_2(px, py, pz, dx, dy, dz, length, out_posPtr, out out_depth);
      return ret;
    } finally {
      out_pos = (UnityEngine.Vector3)Marshal.PtrToStructure(out_posPtr, typeof(UnityEngine.Vector3));
      Marshal.FreeHGlobal(out_posPtr);
    }
  }

  /// <summary>
  /// Queries contact data for one pair of body ids. The three output vectors use the same
  /// buffer-and-finally pattern as odeGetContactInfo and are copied whether or not the native bool
  /// is true.
  /// </summary>
  public static bool odeGetContact(int body1Id, int body2Id, out UnityEngine.Vector3 out_pos, out UnityEngine.Vector3 out_normal, out UnityEngine.Vector3 out_vel) {
    IntPtr out_posPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    IntPtr out_normalPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    IntPtr out_velPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnityEngine.Vector3)));
    try {
      bool ret = UnityOdePINVOKE.odeGetContact(body1Id, body2Id, out_posPtr, out_normalPtr, out_velPtr);
      return ret;
    } finally {
      out_pos = (UnityEngine.Vector3)Marshal.PtrToStructure(out_posPtr, typeof(UnityEngine.Vector3));
      Marshal.FreeHGlobal(out_posPtr);
      out_normal = (UnityEngine.Vector3)Marshal.PtrToStructure(out_normalPtr, typeof(UnityEngine.Vector3));
      Marshal.FreeHGlobal(out_normalPtr);
      out_vel = (UnityEngine.Vector3)Marshal.PtrToStructure(out_velPtr, typeof(UnityEngine.Vector3));
      Marshal.FreeHGlobal(out_velPtr);
    }
  }
}
