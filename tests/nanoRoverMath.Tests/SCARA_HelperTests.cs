/*
 * Tests the SCARA inverse and forward kinematics and the servo frames sent through the HID UART
 * functions. The kinematic tests need no device; they compare the joint values written into a
 * short array. The frame tests open a handle, send frames and read a reply that the test itself
 * wrote. They also check that every frame call returns false after the handle is closed.
 */
using System;
using System.Runtime.InteropServices;
using nanoRoverMath;
using Xunit;

namespace nanoRoverMath.Tests
{
    public class SCARA_HelperTests
    {
        [Fact]
        public void posToRadThenRadToPosGivesThePoseBack()
        {
            var helper = new SCARA_Helper();
            helper.setBASE_ANGLE(90);
            helper.setBASE_OFFSET_X(-30);
            helper.setBASE_OFFSET_Y(20);
            var sPos = new short[5];
            // The joints are stored as shorts, so the round trip loses some precision. The
            // tolerances below allow for that.
            helper.pos_to_rad(-10, 50, -12, 15, 18, sPos, -1, 5);
            helper.rad_to_pos(out double x, out double y, out double z, out double yaw, out double w, sPos, 5);
            Assert.Equal(-10, x, 0.5);
            Assert.Equal(50, y, 0.5);
            Assert.Equal(-12, z, 0.1);
            Assert.Equal(15, yaw, 0.2);
            Assert.Equal(18, w, 0.1);
        }

        [Fact]
        public void posToRadStretchesTheArmBeyondReach()
        {
            var helper = new SCARA_Helper();
            var sPos = new short[5];
            // Default base offset -50: the shoulder sits at x = -112, so (100, 50) is 218 mm away.
            helper.pos_to_rad(100, 50, 0, 0, 20, sPos, -1, 5);
            // The expected base value is the direction from the shoulder to the target, dx = 100 +
            // 112 = 212 and dy = 50. Since π maps to 1800, the unit is a tenth of a degree.
            Assert.Equal((short)(Math.Atan2(50, 212) / Math.PI * 1800), sPos[0]);
            // For this target, which is out of reach, the test expects the second joint at 0.
            Assert.Equal(0, sPos[1]);
        }

        [Fact]
        public void posToRadClampsTheJoints()
        {
            var helper = new SCARA_Helper();
            var sPos = new short[5];
            helper.pos_to_rad(-300, 10, 0, 0, 20, sPos, -1, 5);
            // 1350 tenths is 135 degrees. A target far behind the shoulder drives the base to this
            // limit, and the sign of y picks which end of the range it takes.
            Assert.Equal(1350, sPos[0]);
            helper.pos_to_rad(-300, -10, 0, 0, 20, sPos, -1, 5);
            Assert.Equal(-1350, sPos[0]);
        }

        [Fact]
        public void servoFramesAreEchoedOnAnOpenBridge()
        {
            var helper = new SCARA_Helper();
            // _HidUart_Open returns 0 when the open succeeds. try/finally then closes the handle
            // even when an assert fails.
            Assert.Equal(0, SCARA_Helper._HidUart_Open(out IntPtr dev, 0, SCARA_Helper.VID, SCARA_Helper.PID));
            try
            {
                Assert.True(helper.RSTorqueOnOff(dev, true, 1, 5));
                Assert.True(helper.RSMove(dev, new short[] { 100, -200, 300, 0, 50 }, 100, 1, 5));
                Assert.True(helper.RSWriteMem(dev, 35, 1, 5, new byte[] { 100 }, 1));
                // The angle query's echo, then servo 1's reply: angle 300 and its checksum.
                byte[] echoAndReply = { 0xFA, 0xAF, 0x01, 0x0F, 0x2A, 0x02, 0x00, 0x26,
                    0xFD, 0xDF, 0x01, 0x00, 0x2A, 0x02, 0x01, 0x2C, 0x01, 0x05 };
                IntPtr len = Marshal.AllocCoTaskMem(4);
                // The bytes go into the bridge first, so RSGetAngle reads them as the echo and
                // reply to its own query.
                SCARA_Helper._HidUart_Write(dev, echoAndReply, (uint)echoAndReply.Length, len);
                Marshal.FreeCoTaskMem(len);
                Assert.True(helper.RSGetAngle(dev, 1));
                // RSGetAngle puts the decoded angle in the static getParam array, at the servo's
                // index.
                Assert.Equal(300, SCARA_Helper.getParam[1]);
            }
            finally
            {
                SCARA_Helper._HidUart_Close(dev);
            }
        }

        [Fact]
        public void servoFramesFailOnAHandleThatIsNotOpen()
        {
            var helper = new SCARA_Helper();
            SCARA_Helper._HidUart_Open(out IntPtr dev, 0, SCARA_Helper.VID, SCARA_Helper.PID);
            // The handle is closed before use, so each frame call below must report failure.
            SCARA_Helper._HidUart_Close(dev);
            Assert.False(helper.RSTorqueOnOff(dev, false, 1, 5));
            Assert.False(helper.RSMove(dev, new short[5], 100, 1, 5));
            Assert.False(helper.RSWriteMem(dev, 35, 1, 5, new byte[] { 0 }, 1));
        }
    }
}
