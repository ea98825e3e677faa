/*
 * Builds a patched copy of a firmware image for one target device. The image content is placed
 * after a packed 16-byte header and padded to a multiple of 16 bytes with 0xFF. The source
 * Bluetooth address is then replaced with the target address, first as all its bytes and otherwise
 * as its first five bytes, and the source serial is replaced with the target serial. Finally the
 * header is written with a length and a CRC-16 of the data region. Index 0 of the address and
 * serial arrays holds source values and index 1 holds target values; SetFirmwareTarget must run
 * before getTargetFirmware or no image is built.
 */
using ObreLin.Utilities;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ObreLin.Device
{
    /// <summary>
    /// 负责格式化GtFirmware(GT标识镜像文件)的数据值
    /// </summary>
    internal class GtFirmwarePatcher
    {        
        /// <summary>
        /// patch后的固件存放folder
        /// </summary>
        const string FIRMWARE_DIR_NAME = "firmware";
        /// <summary>
        /// patch后的固件文件名
        /// </summary>
        const string FIRMWARE_BIN_NAME = "firmware_patch.bin";

        /// <summary>
        /// 默认的蓝牙地址
        /// </summary>
        private const string HARDCODE_BD_ADDRESS = "00:18:8C:56:34:12";
        /// <summary>
        /// 默认的序列号
        /// </summary>
        private const uint HARDCODE_SERIAL_CODE = 0x44332211;

        /// <summary>
        /// 固件镜像数据
        /// </summary>
        GtFirmware mUnformFirmware;

        /// <summary>
        /// 固件镜像文件的头部大小
        /// </summary>
        readonly int IMAGE_HEADER_SIZE = Marshal.SizeOf(typeof(SHeader));
        /// <summary>
        /// 蓝牙地址, 0: imageSource.BluetoothAddress, 1: patchTarget.BluetoothAddress
        /// </summary>
        string[] mBdAddress = { HARDCODE_BD_ADDRESS, null };
        /// <summary>
        /// 生产序列号, 0: imageSource.SerialNo, 1: patchTarget.SerialNo 
        /// </summary>
        uint[] mSerialCode = { HARDCODE_SERIAL_CODE, 0 };        

        /// <summary>
        /// Only the image is set here, so the source address and serial keep their hardcoded
        /// defaults.
        /// </summary>
        public GtFirmwarePatcher(GtFirmware uniform)
        {
            SetUniformSource(uniform);
        }

        /// <summary>
        /// [imageSource] 改造"目标"固件镜像文件(默认为硬编码地址值)
        /// </summary>
        /// <param name="uniform"></param>
        /// <param name="bdAddress"></param>
        /// <param name="serialNo"></param>
        public void SetUniformSource(GtFirmware uniform, string bdAddress= null, uint? serialNo=null)
        {
            mUnformFirmware = uniform;
            // An empty or null address keeps whatever source address was set before, because the
            // arrays live for the whole instance.
            if (!string.IsNullOrEmpty(bdAddress))
            {
                mBdAddress[0] = bdAddress;
            }
            if (serialNo.HasValue)
            {
                mSerialCode[0] = serialNo.Value;
            }
        }

        /// <summary>
        /// [patchTarget] 适配"源"固件镜像的改造目标
        /// </summary>
        /// <param name="bdAddress"></param>
        /// <param name="serialNo"></param>
        public void SetFirmwareTarget(string bdAddress, uint serialNo = 0)
        {
            // bdAddress must not be null, since Trim is called on it directly.
            mBdAddress[1] = bdAddress.Trim();
            // A serial of 0 becomes the hardcoded value, so with the default source serial the
            // serial bytes are rewritten with the same bytes.
            mSerialCode[1] = serialNo == 0 ? HARDCODE_SERIAL_CODE : serialNo;

            // Deletes AppDataFolder/firmware/firmware_patch.bin so that a file patched for an
            // earlier target does not remain.
            RemovePatchedImageFiles();
        }

        /// <summary>
        /// 获取patch镜像,其数据为[patchTarget]适配结果
        /// </summary>
        /// <returns></returns>
        public GtFirmware getTargetFirmware()
        {
            // Gives null when the image has no content or the target address fails
            // StringUtils.IsBluetoothAddress.
            if (!IsPatchable())
            {
                return null;
            }

            //获取patch镜像
            byte[] data = PatchFirmwareData();

            // The result keeps the source Info, but its content is the header plus the patched
            // data.
            return new GtFirmware(mUnformFirmware.Info, data);
        }

        /// <summary>
        /// 移除对[patchTarget]已patch的镜像文件
        /// </summary>
        private void RemovePatchedImageFiles()
        {
            Utils.DeleteFsEntry(Path.Combine(ObreLin.AppDataFolder, FIRMWARE_DIR_NAME, FIRMWARE_BIN_NAME));
        }

        private bool IsPatchable()
        {
            return (mUnformFirmware?.Content != null && mUnformFirmware.Content.Length > 0)
                && StringUtils.IsBluetoothAddress(mBdAddress[1], out MacAddrFormat _);
        }

        /// <summary>
        /// 将镜像与[patchTarget]进行"适配"
        /// </summary>
        /// <returns></returns>
        private byte[] PatchFirmwareData()
        {
            // Example: srcLen 1000 gives dataLen 1008, and with a 16-byte header imageLen is 1024.
            int srcLen = mUnformFirmware.Content.Length;
            //字节对齐16字节
            int dataLen = ((srcLen + 15) / 16) * 16;
            //patch后的镜像数据里包含头部标识与bin文件。
            int imageLen = IMAGE_HEADER_SIZE + dataLen;
            byte[] image = new byte[imageLen];

            //复制固件数据
            Array.Copy(mUnformFirmware.Content, 0, image, 
                IMAGE_HEADER_SIZE, srcLen);
            //再将不被使用的空间用0xff填充
            int unused = imageLen - (IMAGE_HEADER_SIZE + srcLen);
            // In the example unused is 8, so bytes 1016 to 1023 become 0xFF; the header bytes stay
            // zero until they are overwritten at the end.
            Utils.Fill(image, imageLen - unused, unused, (byte)0xFF);

            //开始寻找镜像数据中的蓝牙地址(源蓝牙地址与目标蓝牙地址)
            byte[][] macs = { StringUtils.BluetoothAddressBytes(mBdAddress[0]), 
                StringUtils.BluetoothAddressBytes(mBdAddress[1]) };
            //序列号(源序列号与目标序列号)
            byte[][] serials = { ByteUtils.GetBytes(mSerialCode[0]),
                ByteUtils.GetBytes(mSerialCode[1])};

            // The search runs over the whole buffer, including the still-zero header region.
            int addrIndex = Utils.IndexOfArray(image, macs[0]); 
            if (addrIndex >= 0)
            {
                //用目标蓝牙地址替换镜像数据中的蓝牙地址
                int copyLength = Math.Min(macs[0].Length, macs[1].Length);
                Array.Copy(macs[1], 0, image, addrIndex, copyLength);
            }
            else
            {
                //转而查找只包含NAP(5bytes)的蓝牙地址
                byte[] nap0 = new byte[5], nap1 = new byte[5];
                // Takes the first five bytes of each address array, so BluetoothAddressBytes must
                // return at least five bytes.
                Array.Copy(macs[0], 0, nap0, 0, 5);
                Array.Copy(macs[1], 0, nap1, 0, 5);
                macs[0] = nap0;
                macs[1] = nap1;

                addrIndex = Utils.IndexOfArray(image, macs[0]);
                if (addrIndex >= 0)
                {
                    int copyLength = Math.Min(macs[0].Length, macs[1].Length);
                    Array.Copy(macs[1], 0, image, addrIndex, copyLength);
                }
            }

            //替换序列号
            if (serials[1] != null)
            {
                // Only the position that Utils.IndexOfArray reports is overwritten; when nothing
                // matches, the serial stays unchanged.
                int serialIndex = Utils.IndexOfArray(image, serials[0]);
                if (serialIndex >= 0)
                {
                    int copyLength = Math.Min(serials[0].Length, serials[1].Length);
                    Array.Copy(serials[1], 0, image, serialIndex, copyLength);
                }
            }

            //patch完成, 计算校验结果
            byte[] imageHeadBuf = Utils.StructToBytes(new SHeader() {
                u32Tag = 0x20170827, u32Sum = (uint)Calc_checksum16(image, IMAGE_HEADER_SIZE, dataLen, 0xFFFF), u32Len = (uint)dataLen
            });
            // The header is copied in last because its checksum covers only the dataLen bytes
            // after it, padding included.
            Array.Copy(imageHeadBuf, 0, image, 0, imageHeadBuf.Length);
            //patch结果
            return image;
        }

        /// <summary>
        /// Byte-wise CRC-16 with polynomial 0x1021, starting from init; a size of 0 returns init
        /// masked to 16 bits, such as 0xFFFF.
        /// </summary>
        private static int Calc_checksum16(byte[] data, int pos, int size, int init)
        {
            int checksum = init & 0xFFFF;
            for (int idx = pos; idx < pos + size; idx++)
            {
                // Swaps the high and low bytes of the running value.
                checksum = ((checksum >> 8) & 0xFF) | ((checksum << 8) & 0xFF00);
                checksum ^= (data[idx] & 0xFF);
                checksum ^= ((checksum & 0xFF) >> 4);
                // Equals checksum shifted left by 12 and kept to 16 bits.
                checksum ^= (((checksum << 8) & 0xFF00) << 4) & 0xFFFF;
                // XORs in the low byte shifted left by 5.
                checksum ^= ((checksum & 0xFF) << 4) << 1;
            }
            return checksum & 0xFFFF;
        }
        
        /// <summary>
        /// 字节对齐方式为1字节
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct SHeader
        {
            /// <summary>
            /// Set to a fixed tag constant.
            /// </summary>
            internal uint u32Tag;
            internal uint u32Sum;
            /// <summary>
            /// Holds the padded length, such as 1008, not the source length.
            /// </summary>
            internal uint u32Len;
            /// <summary>
            /// Left at zero because the header is built without setting it.
            /// </summary>
            internal uint u32AssignAdr;
        }
    }
}
