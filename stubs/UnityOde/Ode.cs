// Part of the replacement of the native physics plug-in: the functions of Debian's ODE 0.16
// (package libode8, libode.so.8, built in double precision) that UnityOdePINVOKE hands on to.
using System;
using System.Runtime.InteropServices;

namespace UnityOdePlugin
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void NearCallback(IntPtr data, IntPtr o1, IntPtr o2);

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct dMass
    {
        public double mass;
        public fixed double c[4];
        public fixed double I[12];
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct dSurfaceParameters
    {
        public int mode;
        public double mu, mu2, rho, rho2, rhoN, bounce, bounce_vel, soft_erp, soft_cfm, motion1, motion2, motionN, slip1, slip2;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct dContactGeom
    {
        public double posX, posY, posZ, posW;
        public double normalX, normalY, normalZ, normalW;
        public double depth;
        public IntPtr g1, g2;
        public int side1, side2;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct dContact
    {
        public dSurfaceParameters surface;
        public dContactGeom geom;
        public double fdir1X, fdir1Y, fdir1Z, fdir1W;
    }

    internal static class Ode
    {
        const string Lib = "libode.so.8";

        public const int dJointTypeBall = 1, dJointTypeHinge = 2, dJointTypeContact = 4, dJointTypeAMotor = 9;
        public const int dParamLoStop = 0, dParamHiStop = 1, dParamVel = 2, dParamFMax = 5, dParamGroup = 0x100;
        public const int dAMotorUser = 0, dAMotorEuler = 1;
        public const int dContactSoftCFM = 0x010, dContactApprox1 = 0x7000;

        [DllImport(Lib)] public static extern int dInitODE2(uint flags);
        [DllImport(Lib)] public static extern int dAllocateODEDataForThread(uint flags);

        [DllImport(Lib)] public static extern IntPtr dThreadingAllocateSelfThreadedImplementation();
        [DllImport(Lib)] public static extern IntPtr dThreadingImplementationGetFunctions(IntPtr impl);
        [DllImport(Lib)] public static extern void dThreadingImplementationShutdownProcessing(IntPtr impl);
        [DllImport(Lib)] public static extern void dThreadingFreeImplementation(IntPtr impl);
        [DllImport(Lib)] public static extern void dWorldSetStepThreadingImplementation(IntPtr w, IntPtr functions, IntPtr impl);

        [DllImport(Lib)] public static extern IntPtr dWorldCreate();
        [DllImport(Lib)] public static extern void dWorldDestroy(IntPtr w);
        [DllImport(Lib)] public static extern void dWorldSetGravity(IntPtr w, double x, double y, double z);
        [DllImport(Lib)] public static extern void dWorldSetCFM(IntPtr w, double cfm);
        [DllImport(Lib)] public static extern void dWorldSetERP(IntPtr w, double erp);
        [DllImport(Lib)] public static extern void dWorldSetContactMaxCorrectingVel(IntPtr w, double vel);
        [DllImport(Lib)] public static extern void dWorldSetContactSurfaceLayer(IntPtr w, double depth);
        [DllImport(Lib)] public static extern int dWorldStep(IntPtr w, double stepsize);
        [DllImport(Lib)] public static extern int dWorldQuickStep(IntPtr w, double stepsize);

        [DllImport(Lib)] public static extern IntPtr dHashSpaceCreate(IntPtr space);
        [DllImport(Lib)] public static extern void dSpaceDestroy(IntPtr space);
        [DllImport(Lib)] public static extern void dSpaceCollide(IntPtr space, IntPtr data, NearCallback callback);
        [DllImport(Lib)] public static extern void dSpaceCollide2(IntPtr o1, IntPtr o2, IntPtr data, NearCallback callback);
        [DllImport(Lib)] public static extern IntPtr dJointGroupCreate(int maxSize);
        [DllImport(Lib)] public static extern void dJointGroupDestroy(IntPtr group);
        [DllImport(Lib)] public static extern void dJointGroupEmpty(IntPtr group);

        [DllImport(Lib)] public static extern void dRandSetSeed(ulong s);
        [DllImport(Lib)] public static extern ulong dRandGetSeed();

        [DllImport(Lib)] public static extern IntPtr dBodyCreate(IntPtr w);
        [DllImport(Lib)] public static extern void dBodyDestroy(IntPtr b);
        [DllImport(Lib)] public static extern void dBodySetData(IntPtr b, IntPtr data);
        [DllImport(Lib)] public static extern IntPtr dBodyGetData(IntPtr b);
        [DllImport(Lib)] public static extern void dBodySetAutoDisableFlag(IntPtr b, int flag);
        [DllImport(Lib)] public static extern void dBodyEnable(IntPtr b);
        [DllImport(Lib)] public static extern void dBodySetPosition(IntPtr b, double x, double y, double z);
        [DllImport(Lib)] public static extern void dBodySetQuaternion(IntPtr b, double[] q);
        [DllImport(Lib)] public static extern void dBodySetLinearVel(IntPtr b, double x, double y, double z);
        [DllImport(Lib)] public static extern void dBodySetAngularVel(IntPtr b, double x, double y, double z);
        [DllImport(Lib)] public static extern IntPtr dBodyGetPosition(IntPtr b);
        [DllImport(Lib)] public static extern IntPtr dBodyGetQuaternion(IntPtr b);
        [DllImport(Lib)] public static extern IntPtr dBodyGetLinearVel(IntPtr b);
        [DllImport(Lib)] public static extern IntPtr dBodyGetAngularVel(IntPtr b);
        [DllImport(Lib)] public static extern void dBodySetMass(IntPtr b, ref dMass m);
        [DllImport(Lib)] public static extern void dBodyGetMass(IntPtr b, ref dMass m);
        [DllImport(Lib)] public static extern void dBodyAddForce(IntPtr b, double x, double y, double z);
        [DllImport(Lib)] public static extern void dBodyAddTorque(IntPtr b, double x, double y, double z);
        [DllImport(Lib)] public static extern void dBodyAddRelForce(IntPtr b, double x, double y, double z);
        [DllImport(Lib)] public static extern void dBodyAddRelTorque(IntPtr b, double x, double y, double z);
        [DllImport(Lib)] public static extern void dBodyAddForceAtPos(IntPtr b, double fx, double fy, double fz, double px, double py, double pz);
        [DllImport(Lib)] public static extern void dBodyAddForceAtRelPos(IntPtr b, double fx, double fy, double fz, double px, double py, double pz);
        [DllImport(Lib)] public static extern void dBodyAddRelForceAtPos(IntPtr b, double fx, double fy, double fz, double px, double py, double pz);
        [DllImport(Lib)] public static extern void dBodyAddRelForceAtRelPos(IntPtr b, double fx, double fy, double fz, double px, double py, double pz);
        [DllImport(Lib)] public static extern void dBodySetForce(IntPtr b, double x, double y, double z);
        [DllImport(Lib)] public static extern void dBodySetTorque(IntPtr b, double x, double y, double z);
        [DllImport(Lib)] public static extern IntPtr dBodyGetForce(IntPtr b);
        [DllImport(Lib)] public static extern IntPtr dBodyGetTorque(IntPtr b);
        [DllImport(Lib)] public static extern void dBodySetDynamic(IntPtr b);
        [DllImport(Lib)] public static extern void dBodySetKinematic(IntPtr b);
        [DllImport(Lib)] public static extern int dBodyIsKinematic(IntPtr b);
        [DllImport(Lib)] public static extern void dBodyGetPointVel(IntPtr b, double px, double py, double pz, double[] result);

        [DllImport(Lib)] public static extern void dMassSetZero(ref dMass m);
        [DllImport(Lib)] public static extern void dMassSetSphere(ref dMass m, double density, double radius);
        [DllImport(Lib)] public static extern void dMassSetSphereTotal(ref dMass m, double total, double radius);
        [DllImport(Lib)] public static extern void dMassSetCapsule(ref dMass m, double density, int direction, double radius, double length);
        [DllImport(Lib)] public static extern void dMassSetCapsuleTotal(ref dMass m, double total, int direction, double radius, double length);
        [DllImport(Lib)] public static extern void dMassSetCylinder(ref dMass m, double density, int direction, double radius, double length);
        [DllImport(Lib)] public static extern void dMassSetCylinderTotal(ref dMass m, double total, int direction, double radius, double length);
        [DllImport(Lib)] public static extern void dMassSetBox(ref dMass m, double density, double lx, double ly, double lz);
        [DllImport(Lib)] public static extern void dMassSetBoxTotal(ref dMass m, double total, double lx, double ly, double lz);

        [DllImport(Lib)] public static extern void dGeomDestroy(IntPtr g);
        [DllImport(Lib)] public static extern void dGeomSetData(IntPtr g, IntPtr data);
        [DllImport(Lib)] public static extern IntPtr dGeomGetData(IntPtr g);
        [DllImport(Lib)] public static extern void dGeomSetBody(IntPtr g, IntPtr b);
        [DllImport(Lib)] public static extern IntPtr dGeomGetBody(IntPtr g);
        [DllImport(Lib)] public static extern void dGeomSetPosition(IntPtr g, double x, double y, double z);
        [DllImport(Lib)] public static extern void dGeomSetQuaternion(IntPtr g, double[] q);
        [DllImport(Lib)] public static extern IntPtr dGeomGetPosition(IntPtr g);
        [DllImport(Lib)] public static extern void dGeomGetQuaternion(IntPtr g, double[] result);
        [DllImport(Lib)] public static extern void dGeomSetOffsetWorldPosition(IntPtr g, double x, double y, double z);
        [DllImport(Lib)] public static extern void dGeomSetOffsetQuaternion(IntPtr g, double[] q);
        [DllImport(Lib)] public static extern void dGeomSetCategoryBits(IntPtr g, ulong bits);
        [DllImport(Lib)] public static extern void dGeomSetCollideBits(IntPtr g, ulong bits);
        [DllImport(Lib)] public static extern ulong dGeomGetCategoryBits(IntPtr g);
        [DllImport(Lib)] public static extern ulong dGeomGetCollideBits(IntPtr g);
        [DllImport(Lib)] public static extern IntPtr dCreateSphere(IntPtr space, double radius);
        [DllImport(Lib)] public static extern void dGeomSphereSetRadius(IntPtr g, double radius);
        [DllImport(Lib)] public static extern double dGeomSphereGetRadius(IntPtr g);
        [DllImport(Lib)] public static extern double dGeomSpherePointDepth(IntPtr g, double x, double y, double z);
        [DllImport(Lib)] public static extern IntPtr dCreateBox(IntPtr space, double lx, double ly, double lz);
        [DllImport(Lib)] public static extern void dGeomBoxSetLengths(IntPtr g, double lx, double ly, double lz);
        [DllImport(Lib)] public static extern void dGeomBoxGetLengths(IntPtr g, double[] result);
        [DllImport(Lib)] public static extern double dGeomBoxPointDepth(IntPtr g, double x, double y, double z);
        [DllImport(Lib)] public static extern IntPtr dCreatePlane(IntPtr space, double a, double b, double c, double d);
        [DllImport(Lib)] public static extern void dGeomPlaneSetParams(IntPtr g, double a, double b, double c, double d);
        [DllImport(Lib)] public static extern double dGeomPlanePointDepth(IntPtr g, double x, double y, double z);
        [DllImport(Lib)] public static extern IntPtr dCreateCapsule(IntPtr space, double radius, double length);
        [DllImport(Lib)] public static extern void dGeomCapsuleSetParams(IntPtr g, double radius, double length);
        [DllImport(Lib)] public static extern void dGeomCapsuleGetParams(IntPtr g, out double radius, out double length);
        [DllImport(Lib)] public static extern double dGeomCapsulePointDepth(IntPtr g, double x, double y, double z);
        [DllImport(Lib)] public static extern IntPtr dGeomHeightfieldDataCreate();
        [DllImport(Lib)] public static extern void dGeomHeightfieldDataBuildSingle(IntPtr d, IntPtr heights, int copy, double width, double depth, int widthSamples, int depthSamples, double scale, double offset, double thickness, int wrap);
        [DllImport(Lib)] public static extern IntPtr dCreateHeightfield(IntPtr space, IntPtr data, int placeable);
        [DllImport(Lib)] public static extern IntPtr dCreateRay(IntPtr space, double length);
        [DllImport(Lib)] public static extern void dGeomRaySet(IntPtr ray, double px, double py, double pz, double dx, double dy, double dz);
        [DllImport(Lib)] public static extern int dCollide(IntPtr o1, IntPtr o2, int flags, [Out] dContactGeom[] contacts, int skip);
        [DllImport(Lib)] public static extern int dGeomIsSpace(IntPtr g);
        [DllImport(Lib)] public static extern int dAreConnectedExcluding(IntPtr b1, IntPtr b2, int jointType);

        [DllImport(Lib)] public static extern IntPtr dJointCreateBall(IntPtr w, IntPtr group);
        [DllImport(Lib)] public static extern IntPtr dJointCreateHinge(IntPtr w, IntPtr group);
        [DllImport(Lib)] public static extern IntPtr dJointCreateSlider(IntPtr w, IntPtr group);
        [DllImport(Lib)] public static extern IntPtr dJointCreateUniversal(IntPtr w, IntPtr group);
        [DllImport(Lib)] public static extern IntPtr dJointCreateHinge2(IntPtr w, IntPtr group);
        [DllImport(Lib)] public static extern IntPtr dJointCreatePR(IntPtr w, IntPtr group);
        [DllImport(Lib)] public static extern IntPtr dJointCreatePU(IntPtr w, IntPtr group);
        [DllImport(Lib)] public static extern IntPtr dJointCreatePiston(IntPtr w, IntPtr group);
        [DllImport(Lib)] public static extern IntPtr dJointCreateFixed(IntPtr w, IntPtr group);
        [DllImport(Lib)] public static extern IntPtr dJointCreateAMotor(IntPtr w, IntPtr group);
        [DllImport(Lib)] public static extern IntPtr dJointCreateLMotor(IntPtr w, IntPtr group);
        [DllImport(Lib)] public static extern IntPtr dJointCreatePlane2D(IntPtr w, IntPtr group);
        [DllImport(Lib)] public static extern IntPtr dJointCreateContact(IntPtr w, IntPtr group, ref dContact contact);
        [DllImport(Lib)] public static extern void dJointAttach(IntPtr j, IntPtr b1, IntPtr b2);
        [DllImport(Lib)] public static extern void dJointSetData(IntPtr j, IntPtr data);
        [DllImport(Lib)] public static extern int dJointGetType(IntPtr j);
        [DllImport(Lib)] public static extern IntPtr dJointGetBody(IntPtr j, int index);
        [DllImport(Lib)] public static extern void dJointSetBallAnchor(IntPtr j, double x, double y, double z);
        [DllImport(Lib)] public static extern void dJointGetBallAnchor(IntPtr j, double[] result);
        [DllImport(Lib)] public static extern void dJointGetBallAnchor2(IntPtr j, double[] result);
        [DllImport(Lib)] public static extern void dJointSetHingeAnchor(IntPtr j, double x, double y, double z);
        [DllImport(Lib)] public static extern void dJointSetHingeAxis(IntPtr j, double x, double y, double z);
        [DllImport(Lib)] public static extern void dJointGetHingeAnchor(IntPtr j, double[] result);
        [DllImport(Lib)] public static extern void dJointGetHingeAnchor2(IntPtr j, double[] result);
        [DllImport(Lib)] public static extern void dJointGetHingeAxis(IntPtr j, double[] result);
        [DllImport(Lib)] public static extern double dJointGetHingeAngle(IntPtr j);
        [DllImport(Lib)] public static extern double dJointGetHingeAngleRate(IntPtr j);
        [DllImport(Lib)] public static extern void dJointSetAMotorMode(IntPtr j, int mode);
        [DllImport(Lib)] public static extern void dJointSetAMotorNumAxes(IntPtr j, int num);
        [DllImport(Lib)] public static extern int dJointGetAMotorNumAxes(IntPtr j);
        [DllImport(Lib)] public static extern void dJointSetAMotorAxis(IntPtr j, int anum, int rel, double x, double y, double z);
        [DllImport(Lib)] public static extern void dJointGetAMotorAxis(IntPtr j, int anum, double[] result);
        [DllImport(Lib)] public static extern void dJointSetAMotorAngle(IntPtr j, int anum, double angle);
        [DllImport(Lib)] public static extern double dJointGetAMotorAngle(IntPtr j, int anum);
        [DllImport(Lib)] public static extern int dJointGetAMotorMode(IntPtr j);
        [DllImport(Lib)] public static extern int dJointGetAMotorAxisRel(IntPtr j, int anum);
        [DllImport(Lib)] public static extern void dJointSetBallParam(IntPtr j, int parameter, double value);
        [DllImport(Lib)] public static extern void dJointSetHingeParam(IntPtr j, int parameter, double value);
        [DllImport(Lib)] public static extern void dJointSetSliderParam(IntPtr j, int parameter, double value);
        [DllImport(Lib)] public static extern void dJointSetHinge2Param(IntPtr j, int parameter, double value);
        [DllImport(Lib)] public static extern void dJointSetUniversalParam(IntPtr j, int parameter, double value);
        [DllImport(Lib)] public static extern void dJointSetAMotorParam(IntPtr j, int parameter, double value);
        [DllImport(Lib)] public static extern void dJointSetLMotorParam(IntPtr j, int parameter, double value);
        [DllImport(Lib)] public static extern void dJointSetPRParam(IntPtr j, int parameter, double value);
        [DllImport(Lib)] public static extern void dJointSetPUParam(IntPtr j, int parameter, double value);
        [DllImport(Lib)] public static extern void dJointSetPistonParam(IntPtr j, int parameter, double value);
        [DllImport(Lib)] public static extern double dJointGetBallParam(IntPtr j, int parameter);
        [DllImport(Lib)] public static extern double dJointGetHingeParam(IntPtr j, int parameter);
        [DllImport(Lib)] public static extern double dJointGetSliderParam(IntPtr j, int parameter);
        [DllImport(Lib)] public static extern double dJointGetHinge2Param(IntPtr j, int parameter);
        [DllImport(Lib)] public static extern double dJointGetUniversalParam(IntPtr j, int parameter);
        [DllImport(Lib)] public static extern double dJointGetAMotorParam(IntPtr j, int parameter);
        [DllImport(Lib)] public static extern double dJointGetLMotorParam(IntPtr j, int parameter);
        [DllImport(Lib)] public static extern double dJointGetPRParam(IntPtr j, int parameter);
        [DllImport(Lib)] public static extern double dJointGetPUParam(IntPtr j, int parameter);
        [DllImport(Lib)] public static extern double dJointGetPistonParam(IntPtr j, int parameter);
        [DllImport(Lib)] public static extern void dJointAddHingeTorque(IntPtr j, double torque);
        [DllImport(Lib)] public static extern void dJointAddUniversalTorques(IntPtr j, double torque1, double torque2);
        [DllImport(Lib)] public static extern void dJointAddSliderForce(IntPtr j, double force);
        [DllImport(Lib)] public static extern void dJointAddHinge2Torques(IntPtr j, double torque1, double torque2);
        [DllImport(Lib)] public static extern void dJointAddAMotorTorques(IntPtr j, double torque1, double torque2, double torque3);
    }
}
