/*
 * Sequential-layout structs matching fixed native records: a condition-force parameter block and
 * five telemetry records named Fast, Rapid, Normal, Slower and Slowest. Sequential layout keeps
 * fields in declared order with natural alignment. Reordering a field, changing its type or adding
 * one shifts every later offset and changes the struct size.
 */
using System;
using System.Runtime.InteropServices;

namespace Drasario.Core.Inputs.Dorvolia
{
    /// <summary>
    /// All fields are 16-bit: coefficients and offset are short, while saturations and deadBand are
    /// ushort.
    /// </summary>
    [
        Serializable,
        StructLayout(LayoutKind.Sequential)
    ]
    public struct ConditionForceParam
    {
        public short positiveCoefficient; //设置正系数，可以设置为0
        public ushort positiveSaturation; //设置轮子向左转动力道,最大值支持32767
        public ushort deadBand; // 范围0-65535，设置死区
        public short negativeCoefficient;   //设置负系数，可以设置为0
        public ushort negativeSaturation;   //设置轮子向右转动力道,最大值支持32767
        public short offset;    //范围 -32768 - 32767，设置中心点偏移
    }

    [
        Serializable,
        StructLayout(LayoutKind.Sequential)
    ]
    public struct DorvoliaRevosimTelemetryFast
    {
        /// <summary>
        /// Padding example: the two Int32 fields fill bytes 0 to 7, FLAG sits at 8, AHEAD aligns to
        /// 10 and BEHIND to 12, and B_SUM1 and ERS take 14 and 15, for 16 bytes.
        /// </summary>
        public Int32 CURRENT_LAP_Time;
        public Int32 DELTA;
        public byte FLAG;
        public short AHEAD;
        public short BEHIND;
        public byte B_SUM1;
        public byte ERS;
    }
    [
        Serializable,
        StructLayout(LayoutKind.Sequential)
    ]
    public struct DorvoliaRevosimTelemetryNormal
    {
        /// <summary>
        /// Marshaled as four shorts stored inline; a default struct leaves this array null, so
        /// allocate four elements before filling it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public short[] TyresPressure;
        public byte POSITION;
        public byte POSITION_SUM;
        /// <summary>
        /// Two padding bytes after the bytes at 8 and 9 place RACE at offset 12.
        /// </summary>
        public int RACE;
        public byte currentSectionIndex;
    }
    [
        Serializable,
        StructLayout(LayoutKind.Sequential)
    ]
    public struct DorvoliaRevosimTelemetryRapid
    {
        public short RPM;
        public short SPEED;
        public byte GEAR;
        public byte RPM_LED;
        public byte Brake_PEDAL;
        public byte Throttle_PEDAL;
        public byte ABS;
        public byte TC;
        public byte TCCut;
    }
    [
        Serializable,
        StructLayout(LayoutKind.Sequential)
    ]
    public struct DorvoliaRevosimTelemetrySlower
    {
        public short TyresInnerT_FrontLeft;

        public short TyresSurfaceT_FrontLeft;

        public short TyresInnerT_RearLeft;

        public short TyresSurfaceT_RearLeft;

        public short TyresInnerT_FrontRight;

        public short TyresSurfaceT_FrontRight;

        public short TyresInnerT_RearRight;

        public short TyresSurfaceT_RearRight;

        public short BrakesT_FrontLeft;

        public short BrakesT_RearLeft;

        public short BrakesT_FrontRight;

        public short BrakesT_RearRight;
        public byte Wear_FrontLeft;

        public byte Wear_RearLeft;

        public byte Wear_FrontRight;

        public byte Wear_RearRight;

        public byte Damage_FrontLeftWing;

        public byte Damage_FrontRightWing;

        public byte Damage_RearWing;

        public byte Damage_Engine;

        public byte Damage_GearBox;
    }

    [
        Serializable,
        StructLayout(LayoutKind.Sequential)
    ]
    public struct DorvoliaRevosimTelemetrySlowest
    {
        /// <summary>
        /// MAP is one byte, so three padding bytes push LAST_LAP to offset 4.
        /// </summary>
        public byte MAP;
        public Int32 LAST_LAP;
        public Int32 BEST_LAP;
        public short FUEL_MAX;
        public short FUEL;
        public short RPM_MAX;
        public byte LAP;
        public byte LAP_SUM;
        public byte PENALITY;
        public byte BRAKE_BIAS;
        public byte DIFF;
        public byte DELTA_PILOT_LAMP;
        public Int32 Estimated_Time;
        public short AVG;
        public byte LAPS;
        public Int32 STAGE_RECORD;
        public Int32 PROVIOUS_TIME;
        public Int32 LAST_SECTION_TIME;
        public short SECTION;
        public Int32 TIME;
    }
}
