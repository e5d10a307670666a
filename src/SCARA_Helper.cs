/*
 * Converts between Cartesian targets and servo positions for a two-link arm with height, wrist yaw
 * and hand width channels, and drives the servos through a HID-to-UART adapter. pos_to_rad and
 * rad_to_pos are inverses that both read the instance's base angle and offsets, so those setters
 * must be applied before either call for the two to agree. Arm joint values are shorts in tenths
 * of a degree. The RS methods build a packet of two fixed lead bytes, header bytes, per-servo
 * blocks and an XOR checksum. They write it to a handle from _HidUart_Open and then require the
 * same bytes to be read back through ReadLocalEcho.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using NCalc;

namespace nanoRoverMath
{
    public class SCARA_Helper
    {
        /// <summary>
        /// Filled by RSGetAngle with the 16-bit value read from each servo; the servo id is the
        /// index, so only ids 0 to 17 fit.
        /// </summary>
        public static short[] getParam = new short[18];
        public const ushort VID = 0x10C4;
        public const ushort PID = 0xEA80;
        /// <summary>
        /// Lengths of the two arm links; pos_to_rad uses the same lengths as the literals 80, 6400
        /// and 160, and get_Armlength returns their sum.
        /// </summary>
        private const double AXISLEN_A = 80.0;
        private const double AXISLEN_B = 80.0;
        private const double FIELD_H = (210.0);
        private const double FIELD_W = (230.0);
        /// <summary>
        /// Added to x before the arm geometry and subtracted again in rad_to_pos.
        /// </summary>
        private const double X_OFS = (62);
        /// <summary>
        /// HEIGHT_RATE*10 servo units span HEIGHT_RANGE of height, that is 1485.4 units per 35.
        /// </summary>
        private const double HEIGHT_RATE = 148.54;
        private const double HEIGHT_RANGE = 35.0;
        /// <summary>
        /// Likewise 318.3 hand servo units per 10 of width.
        /// </summary>
        private const double WIDTH_RATE = 31.83;
        private const double WIDTH_RANGE = 10;
        private const double GROW_W = 10.0;
        /// <summary>
        /// ±1350 is ±135.0 degrees in tenths, applied to both arm joints; HAND_WIDTH_RANGE limits
        /// the hand servo the same way.
        /// </summary>
        private const short ARM_RAD_RANGE = 1350;
        private const short HAND_WIDTH_RANGE = 350;
        /// <summary>
        /// Base pose used by both kinematic methods: BASE_ANGLE is in degrees and the offsets are
        /// in the same units as x and y.
        /// </summary>
        private double BASE_ANGLE;  // ロボットの回転角
        private double BASE_OFFSET_X = (-50);  // ロボットのオフセット X
        private double BASE_OFFSET_Y;  // ロボットのオフセット Y
        public const double NEAR_UNREACHABLE_RANGE = 60.0;
        public const double BASE_LEN = 60.0;
        const ushort CROW_POS = 1;
        const double M_PI = 3.141592653589793;
        const ushort MOVE_TIME = 1000;
        /// <summary>
        /// Return codes from the SLABCS.dll calls; only HID_UART_SUCCESS is tested in this class.
        /// </summary>
        public const int HID_UART_SUCCESS = 0X00;
        public const int HID_UART_DEVICE_NOT_FOUND = 0X01;
        public const int HID_UART_INVALID_HANDLE = 0X02;
        public const int HID_UART_INVALID_DEVICE_OBJECT = 0X03;
        public const int HID_UART_INVALID_PARAMETER = 0X04;
        public const int HID_UART_INVALID_REQUEST_LENGTH = 0X05;
        public const int HID_UART_READ_ERROR = 0X10;
        public const int HID_UART_WRITE_ERROR = 0X11;
        public const int HID_UART_READ_TIMED_OUT = 0X12;
        public const int HID_UART_WRITE_TIMED_OUT = 0X13;
        public const int HID_UART_DEVICE_IO_FAILED = 0X14;
        public const int HID_UART_DEVICE_ACCESS_ERROR = 0X15;
        public const int HID_UART_DEVICE_NOT_SUPPORTED = 0X16;
        public const int HID_UART_INVALID_CONFIG_VERSION = 0X17;
        public const int HID_UART_UNKNOWN_ERROR = 0XFF;

        /// <summary>
        /// The count is written through the pointer; GetIntFromPtr reads it back.
        /// </summary>
        [DllImport("SLABCS.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _HidUart_GetNumDevices(IntPtr numDevices, UInt16 vid, UInt16 pid);

        [DllImport("SLABCS.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _HidUart_Open(out IntPtr dev, UInt32 numDevice, UInt16 vid, UInt16 pid);

        [DllImport("SLABCS.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _HidUart_Close(IntPtr dev);

        [DllImport("SLABCS.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _HidUart_Write(IntPtr dev, byte[] sendbuf, UInt32 data_len, IntPtr len);

        [DllImport("SLABCS.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _HidUart_Read(IntPtr dev, byte[] readbuf, UInt32 readlen, IntPtr len);

        [DllImport("SLABCS.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetTXOpenDrain(IntPtr dev);

        //--------------------------------------------
        //D-H記法におけるジョイントの半径と高さの換算
        //--------------------------------------------
        //SCARA_HELPER場合
        static double RAD_TO_HEIGHT(double r)
        {
            // Inverse of HEIGHT_TO_RAD: 1485 units give about 35.0.
            return r / (HEIGHT_RATE * 10) * HEIGHT_RANGE;
        }
        static short HEIGHT_TO_RAD(double h)
        {
            // E.g. h = 17.5 gives 17.5/35*1485.4 = 742.7, truncated to 742.
            return (short)(h / HEIGHT_RANGE * HEIGHT_RATE * 10);//この式を0.1mmの分解能にする
        }
        static double RAD_TO_WIDTH(double r, double p)
        {
            // With p = 1 this is 20 - r/318.3*10, the inverse of WIDTH_TO_RAD.
            return ((-r) / (WIDTH_RATE * 10) * 10 + 10 * (p + 1));
        }
        static short WIDTH_TO_RAD(double w, double p)
        {
            // With p = 1, w = 20 gives 0 and w = 10 gives 318 (318.3 truncated); widths above 20
            // give negative positions.
            return (short)(-(w - 10 * (p + 1)) / 10 * WIDTH_RATE * 10);
        }
        //+++++++++++++++++
        //角度による位置の数量化
        static double SVPOS_TO_RAD(short p)
        {
            // Servo units are tenths of a degree, so 1800 maps to pi.
            return p / 1800.0 * M_PI;
        }
        // 3平方の定理
        static double hypot(double a, double b)
        {
            return Math.Sqrt(a * a + b * b);
        }
        public void setBASE_ANGLE(double angle)
        {
            BASE_ANGLE = angle;
        }
        public void setBASE_OFFSET_X(double x)
        {
            BASE_OFFSET_X = x;
        }
        public void setBASE_OFFSET_Y(double y)
        {
            BASE_OFFSET_Y = y;
        }
        public double getBASE_ANGLE()
        {
            return BASE_ANGLE;
        }
        public double getBASE_OFFSET_X()
        {
            return BASE_OFFSET_X;
        }
        public double getBASE_OFFSET_Y()
        {
            return BASE_OFFSET_Y;
        }
        /// <summary>
        /// Inverse kinematics: fills sPos[0] and sPos[1] with the first-link angle and the second
        /// link's angle relative to it, sPos[2] with height, and sPos[3] and sPos[4] with wrist and
        /// hand only when num &gt; 3, so sPos then needs five entries. A negative sign mirrors both
        /// o and h1, choosing the other elbow direction.
        /// </summary>
        public void pos_to_rad(double x, double y, double z, double yaw, double w, short[] sPos, int sign, int num)
        {
            // ロボットの中心位置から見た対象物の位置を算出
            double xp = x - this.BASE_OFFSET_X;
            double yp = y - this.BASE_OFFSET_Y;
            // Rotating by -BASE_ANGLE after removing the offset undoes the rotation and shift that
            // rad_to_pos applies.
            x = (xp) * Math.Cos(-this.BASE_ANGLE / 180 * M_PI) - (yp) * Math.Sin(-this.BASE_ANGLE / 180 * M_PI);
            y = (xp) * Math.Sin(-this.BASE_ANGLE / 180 * M_PI) + (yp) * Math.Cos(-this.BASE_ANGLE / 180 * M_PI);
            double fi, fw;
            double t, th;
            double l, o, h1, h2;
            double lo;
            double ls;
            if (sign < 0) ls = -1.0; else ls = 1.0;
            fw = y;
            fi = x + X_OFS;
            // At or beyond the 160 reach the arm is laid straight toward the target, so the second
            // joint is zero and only the direction is kept.
            if (hypot(fi, fw) >= 160.0)
            {
                sPos[0] = (short)(Math.Atan2(fw, fi) / M_PI * 1800.0);
                sPos[1] = 0;
            }
            else
            {
                // リーチ限界線からとおいとき
                t = Math.Acos((-(fi * fi + fw * fw) + 6400.0 + 6400.0) / (2 * 6400.0));
                // t above is the angle between the two 80-long links by the law of cosines, and o
                // is the angle between the first link and the line to the target. Example: fi = fw
                // = 80 gives d² = 12800, t = 90° and o = 45°; with sign ≥ 0, lo = 45° + 45° = 90°
                // and h1 = -(180° - 90°) = -90°, so sPos becomes 900 and -900, and rad_to_pos
                // places the links at (0,80) then (80,80).
                o = ls * Math.Acos((0 + (fi * fi + fw * fw)) / (2 * 80.0 * Math.Sqrt(fi * fi + fw * fw)));
                // Atan only covers -90° to 90°, so a target with fi < 0 is moved into the right
                // half-plane by adding or subtracting pi according to the sign of fw.
                if (fi < 0)
                {
                    if (fw >= 0) lo = M_PI + Math.Atan(fw / fi) + o;
                    else lo = Math.Atan(fw / fi) + o - M_PI;
                }
                else lo = Math.Atan(fw / fi) + o;
                // A straight arm (t = 180°) gives zero here, matching the unreachable branch.
                h1 = -(M_PI - t) * ls;
                if (lo != 0) lo = lo / M_PI * 180;
                if (h1 != 0) h1 = h1 / M_PI * 180;
                sPos[0] = (short)(lo * 10);
                sPos[1] = (short)(h1 * 10);
            }
            // Both arm joints are clamped to ±135.0° after either branch.
            if (sPos[0] < -ARM_RAD_RANGE) sPos[0] = -ARM_RAD_RANGE;
            else if (sPos[0] > ARM_RAD_RANGE) sPos[0] = ARM_RAD_RANGE;
            if (sPos[1] < -ARM_RAD_RANGE) sPos[1] = -ARM_RAD_RANGE;
            else if (sPos[1] > ARM_RAD_RANGE) sPos[1] = ARM_RAD_RANGE;
            l = z;
            sPos[2] = HEIGHT_TO_RAD(l);
            if (num > 3)
            {
                sPos[4] = WIDTH_TO_RAD(w, 1);
                if (sPos[4] < -HAND_WIDTH_RANGE) sPos[4] = -HAND_WIDTH_RANGE;
                else if (sPos[4] > HAND_WIDTH_RANGE) sPos[4] = HAND_WIDTH_RANGE;
                // Subtracting both arm angles makes yaw measured in the robot frame rather than
                // relative to the second link; rad_to_pos adds them back.
                sPos[3] = (short)((-(sPos[0])) - sPos[1]);
                sPos[3] += (short)(yaw * 10.0);
            }
        }
        /// <summary>
        /// Forward kinematics: sums the two link vectors at angles sPos[0] and sPos[0]+sPos[1],
        /// removes X_OFS, then rotates by BASE_ANGLE and adds the base offset. When num is 3 or
        /// less, yaw and w are returned as zero.
        /// </summary>
        public void rad_to_pos(out double x, out double y, out double z, out double yaw, out double w, short[] sPos, int num)
        {
            double fi, fw;
            fw = Math.Sin(SVPOS_TO_RAD(sPos[0])) * AXISLEN_A + Math.Sin(SVPOS_TO_RAD((short)(sPos[0] + sPos[1]))) * AXISLEN_B;
            fi = Math.Cos(SVPOS_TO_RAD(sPos[0])) * AXISLEN_A + Math.Cos(SVPOS_TO_RAD((short)(sPos[0] + sPos[1]))) * AXISLEN_B;
            fi -= X_OFS;
            //ロボットの回転と移動を座標系に反映
            double tx = fi;
            double ty = fw;
            fi = tx * Math.Cos(BASE_ANGLE / 180 * M_PI) - ty * Math.Sin(BASE_ANGLE / 180 * M_PI)
                + BASE_OFFSET_X;
            fw = tx * Math.Sin(BASE_ANGLE / 180 * M_PI) + ty * Math.Cos(BASE_ANGLE / 180 * M_PI)
                + BASE_OFFSET_Y;
            x = fi;
            y = fw;
            z = RAD_TO_HEIGHT(sPos[2]);
            if (num > 3)
            {
                yaw = (sPos[3] + sPos[0] + sPos[1]) / 10.0;
                w = RAD_TO_WIDTH(sPos[4], 1);
            }
            else
                yaw = w = 0;
        }
        public double get_Armlength()
        {
            return AXISLEN_A + AXISLEN_B;
        }
        public int GetIntFromPtr(IntPtr intPtr)
        {
            return Marshal.ReadInt32(intPtr);
        }
        /// <summary>
        /// Builds one packet setting each servo from id to id+num-1 to 1 or 0, two bytes per servo.
        /// The 256-byte buffer holds 8 + 2·num bytes, so num must stay at or below 124.
        /// </summary>
        public bool RSTorqueOnOff(IntPtr dev, bool powOn, byte id, byte num)
        {
            byte[] sendbuf = new byte[256];
            byte sum;
            UInt32 num_w = 0;
            IntPtr len_w = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)));
            byte i = 0x00;
            short w;
            if (powOn) w = 1; else w = 0;
            sendbuf[0x00] = 0XFA;
            sendbuf[0x01] = 0XAF;
            sendbuf[0x02] = 0X00;
            sendbuf[0x03] = 0X00;
            sendbuf[0x04] = 0X24;
            sendbuf[0x05] = 0X02;
            sendbuf[0x06] = num;// コマンド生成開始:CRC計算できるように、番地+データ数を入れて、CRC計算したら最後に、CRCデータを生成番地に格納
            num_w = 0x07;
            for (i = 0; i < num; i++)
            {
                sendbuf[num_w] = (byte)(id + i);
                num_w++;
                // The buffer starts zeroed, so += stores the value.
                sendbuf[num_w] += (byte)(w & 0xFF);
                num_w++;
            }
            // The checksum is the XOR of every byte from index 2 to the last data byte, appended
            // at the end.
            sum = sendbuf[0x02];
            for (i = 0x03; i < num_w; i++)
                sum ^= sendbuf[i];
            sendbuf[num_w++] = sum;
            int ret = _HidUart_Write(dev, sendbuf, num_w, len_w);
            Marshal.FreeCoTaskMem(len_w);
            if (ret != HID_UART_SUCCESS)
                return false;
            Console.WriteLine("HID_UART_SUCCESS");
            return ReadLocalEcho(dev, sendbuf, num_w);
        }
        /// <summary>
        /// Sends an eight-byte request to one servo, checks its echo, then reads a ten-byte reply
        /// and stores its value in getParam[id].
        /// </summary>
        public bool RSGetAngle(IntPtr dev, byte id)
        {
            byte[] sendbuf = new byte[0x20];
            byte[] readbuf = new byte[0x80];
            byte sum;
            byte j = 0x00;
            IntPtr len_w = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)));
            IntPtr len_r = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)));
            try
            {
                sendbuf[0x00] = 0XFA;
                sendbuf[0x01] = 0XAF;
                sendbuf[0x02] = id;
                sendbuf[0x03] = 0X0F;
                sendbuf[0x04] = 0X2A;
                sendbuf[0x05] = 0X02;
                sendbuf[0x06] = 0X00;
                sum = sendbuf[0x02];
                for (j = 0x03; j < 0x07; j++)
                    sum ^= sendbuf[j];
                sendbuf[0x07] = sum;
                _HidUart_Write(dev, sendbuf, 0X08, len_w);
                if (!ReadLocalEcho(dev, sendbuf, 0X08))
                    return false;
                // The written count is read only after the echo check; fewer than 8 bytes counts
                // as failure.
                if (Marshal.ReadInt16(len_w) < 0X08)
                    return false;
                UInt32 num_r = 0x0A;
                if (_HidUart_Read(dev, readbuf, num_r, len_r) != HID_UART_SUCCESS || Marshal.ReadInt16(len_r) < num_r)
                    return false;
                // The XOR over the reply from its id byte up to and including its checksum is
                // zero when the reply is intact.
                sum = readbuf[0X02];
                for (j = 0X03; j < num_r; j++)
                    sum ^= readbuf[j];
                if (sum != 0)
                    return false;
                // Bytes 7 and 8 are the low and high byte: 0x84 then 0x03 give 0x0384 = 900, while
                // 0xFC then 0xFF give -4 after the cast to short.
                int data = ((readbuf[0x08] & 0xFF) << 8) | (readbuf[0x07] & 0xFF);
                getParam[id] = (short)data;
                return true;
            }
            finally
            {
                Marshal.FreeCoTaskMem(len_w);
                Marshal.FreeCoTaskMem(len_r);
            }
        }
        /// <summary>
        /// Sends num target positions in one packet, one five-byte block per servo: id, position
        /// low and high, then the shared move time low and high. sPoss must hold num values, sent
        /// in order to ids id, id+1 and so on. The packet is 8 + 5·num bytes, so num must stay at
        /// or below 49.
        /// </summary>
        public bool RSMove(IntPtr dev, short[] sPoss, short sTime, byte id, byte num)
        {
            byte[] sendbuf = new byte[256];
            byte sum;
            int j;
            UInt32 num_w = 0;
            IntPtr len_w = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)));
            sendbuf[0x00] = 0XFA;
            sendbuf[0x01] = 0XAF;
            sendbuf[0x02] = 0X00;
            sendbuf[0x03] = 0X00;
            sendbuf[0x04] = 0X1E;
            sendbuf[0x05] = 0X05;
            sendbuf[0x06] = num;// コマンド生成開始:CRC計算できるように、番地+データ数を入れて、CRC計算したら最後に、CRCデータを生成番地に格納
            num_w = 0x07;
            for (j = 0; j < num; j++)
            {
                sendbuf[num_w] = (byte)(id + j);
                num_w++;
                sendbuf[num_w] = (byte)(sPoss[j] & 0xFF);
                num_w++;
                // Negative positions go out in two's complement: -900 is 0xFC7C, sent as 0x7C then
                // 0xFC; a time of 1000 is sent as 0xE8 then 0x03.
                sendbuf[num_w] = (byte)((sPoss[j] & 0xFF00) >> 8);
                num_w++;
                sendbuf[num_w] = (byte)(sTime & 0xFF);
                num_w++;
                sendbuf[num_w] = (byte)((sTime & 0xFF00) >> 8);
                num_w++;
            }
            sum = sendbuf[0x02];
            for (j = 0x03; j < num_w; j++)
                sum ^= sendbuf[j];
            sendbuf[num_w++] = sum;

            int ret = _HidUart_Write(dev, sendbuf, num_w, len_w);
            Marshal.FreeCoTaskMem(len_w);
            if (ret != HID_UART_SUCCESS)
                return false;

            return ReadLocalEcho(dev, sendbuf, num_w);
        }
        /// <summary>
        /// Reads exactly data_len bytes and requires them to equal the packet just written; an
        /// error, a short read or any differing byte returns false.
        /// </summary>
        private static bool ReadLocalEcho(IntPtr dev, byte[] sendbuf, UInt32 data_len)
        {
            byte[] readbuf = new byte[1024];
            IntPtr len_w = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)));
            int ret = _HidUart_Read(dev, readbuf, data_len, len_w);
            // A failed read leaves the count unset, so it counts as no bytes.
            int num_r = (ret == HID_UART_SUCCESS) ? Marshal.ReadInt16(len_w) : 0;
            Marshal.FreeCoTaskMem(len_w);
            if (data_len != num_r) return false;
            for (int j = 0; j < num_r; j++)
                if (readbuf[j] != sendbuf[j])
                    return false;
            return true;
        }
        /// <summary>
        /// Writes the same size bytes from data at address on each of num consecutive servos. Byte
        /// 5 counts the id byte too, hence size + 1. data must hold at least size bytes, and 8 +
        /// num·(size + 1) must fit in 256.
        /// </summary>
        public bool RSWriteMem(IntPtr dev, byte address, byte size, byte id, byte[] data, byte num)
        {
            byte[] sendbuf = new byte[256];
            byte sum;
            UInt32 num_w = 0;
            IntPtr len_w = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)));
            byte i = 0x00;
            byte j = 0x00;
            sendbuf[0x00] = 0XFA;
            sendbuf[0x01] = 0XAF;
            sendbuf[0x02] = 0X00;
            sendbuf[0x03] = 0X00;
            sendbuf[0x04] = address;
            sendbuf[0x05] = (byte)(size + 1);
            sendbuf[0x06] = num;// コマンド生成開始:CRC計算できるように、番地+データ数を入れて、CRC計算したら最後に、CRCデータを生成番地に格納
            num_w = 0x07;
            for (i = 0; i < num; i++)
            {
                sendbuf[num_w] = (byte)(id + i);
                num_w++;
                for (j = 0; j < size; j++)
                {
                    sendbuf[num_w] = data[j];
                    num_w++;
                }
            }
            sum = sendbuf[0x02];
            for (i = 0x03; i < num_w; i++)
                sum ^= sendbuf[i];
            sendbuf[num_w++] = sum;

            int ret = _HidUart_Write(dev, sendbuf, num_w, len_w);
            Marshal.FreeCoTaskMem(len_w);
            if (ret != HID_UART_SUCCESS)
                return false;
            return ReadLocalEcho(dev, sendbuf, num_w);
        }
    }
}
