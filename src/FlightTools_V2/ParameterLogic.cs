/*
 * Keeps two copies of the flight-controller parameter record. tmp_Parameter is the local copy
 * edited through the UI. com_Parameter is the copy last received on command CI_SimplePram1. A 500
 * ms DispatcherTimer pulls UI values into tmp_Parameter. Each received packet refreshes
 * com_Parameter, byte-compares the two copies to set ReqSave, writes a status line, and pushes
 * both copies to the UI. ReadParameter and WriteParameter send packets with a flag byte and the
 * tools version ahead of the payload: 0 for a read, 1 for a write.
 */
using System;
using System.Windows;

using VellaRenShark;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Windows.Controls;

namespace FlightTools_V2
{
    class ParameterLogic
    {
        /// <summary>
        /// The local record that the UI edits and that WriteParameter sends.
        /// </summary>
        private SGlobalVariable.tSimpleFcParameter tmp_Parameter;
        /// <summary>
        /// The controller's record as of the last valid packet.
        /// </summary>
        private SGlobalVariable.tSimpleFcParameter com_Parameter;


        private DispatcherTimer TimeCom1;
        /// <summary>
        /// While true, the next valid packet overwrites tmp_Parameter. It starts true and is set
        /// again when the link fails or the UI refuses an update.
        /// </summary>
        public bool RequrestParameter = true;
        /// <summary>
        /// Set by CompareData when the local and received ParVar bytes differ. The pages use it to
        /// decide whether to overwrite their controls.
        /// </summary>
        public bool ReqSave = false;

        public Label L_State_MsgOut = null;

        /// <summary>
        /// Both copies are passed by ref, so handlers edit the fields in place.
        /// </summary>
        public delegate bool TimeCallEventHandler(bool SaveReq, ref SGlobalVariable.tSimpleFcParameter pLoc, ref SGlobalVariable.tSimpleFcParameter pCom);
        public event TimeCallEventHandler UpdateParamterToUI;
        public event TimeCallEventHandler UpdateParamterFromUI;



        /// <summary>
        /// 将byte数组转换为结构体
        /// </summary>
        /// <param name="bytes">byte数组</param>
        /// <param name="type">结构体类型</param>
        /// <returns>转换后的结构体</returns>
        public static object BytesToStruts(byte[] bytes, int index, Type type)
        {


            // Copies the struct's marshalled size, starting at index. If fewer bytes remain after
            // index, it returns null and copies nothing.
            int size = Marshal.SizeOf(type);
            if (index + size > bytes.Length)
            {
                return null;
            }                
            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            //将byte数组拷贝到分配好的内存空间
            Marshal.Copy(bytes,index, structPtr, size);
            //将内存空间转换为目标结构体
            object obj = Marshal.PtrToStructure(structPtr, type);
            //释放内存空间
            Marshal.FreeHGlobal(structPtr);
            //返回结构体
            return obj;
        }

        /// <summary>
        /// 将结构体转换为byte数组
        /// </summary>
        /// <param name="obj">结构体</param>
        /// <returns>byte数组</returns>
        public static byte[] StrutsToBytes(object obj, Type type)
        {
            //得到结构体的大小
            int size = Marshal.SizeOf(type);
            //创建byte数组
            byte[] bytes = new byte[size];
            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            //将结构体拷到分配好的内存空间
            Marshal.StructureToPtr(obj, structPtr, true);
            //从内存空间拷贝到byte数组
            Marshal.Copy(structPtr, bytes, 0, size);
            //释放内存空间
            Marshal.FreeHGlobal(structPtr);
            //返回byte数组
            return bytes;
        }

        public Boolean CompareData()
        {
            // Only ParVar is compared, so fields outside it, such as State2, never mark a save as
            // pending.
            byte[] comBytes = StrutsToBytes(com_Parameter.ParVar, com_Parameter.ParVar.GetType());
            byte[] tmpBytes = StrutsToBytes(tmp_Parameter.ParVar, tmp_Parameter.ParVar.GetType());
            // ReqSave always ends up equal to the return value: true at the first byte that
            // differs, false if none do.
            ReqSave = false;
            for (int i = 0; i < tmpBytes.Length; i++)
            {
                if (tmpBytes[i] != comBytes[i])
                {
                    ReqSave = true;
                    return true;
                }
            }
            return false;
        }

        public ParameterLogic()
        {
            TimeCom1 = new DispatcherTimer();
            // 500 ms gives the 2 Hz tick named by the handler.
            TimeCom1.Interval = new TimeSpan(0,0,0,0,500);
            TimeCom1.IsEnabled = true;
            TimeCom1.Tick += new EventHandler(timer_Tick_2HZ);
            // The local copy exists from construction. com_Parameter keeps its default until the
            // first packet arrives.
            tmp_Parameter = new SGlobalVariable.tSimpleFcParameter();
        }

        void timer_Tick_2HZ(object sender, EventArgs e)
        {
            // Every tick pulls the current UI values into tmp_Parameter, including while a save is
            // pending.
            if (UpdateParamterFromUI != null)
                UpdateParamterFromUI(ReqSave, ref tmp_Parameter, ref com_Parameter);

            if (SGlobalVariable.mUsbCommunication.IsLinkFail)
            {
                // After a link failure, any pending save is dropped and the next packet reloads
                // the local copy from the controller.
                ReqSave = false;
                RequrestParameter = true;
            }

        }

        /// <summary>
        /// Packet layout: byte 0 is the write flag, byte 1 is the firmware's tools version, and the
        /// record starts at byte 2.
        /// </summary>
        public void Evnet_IsReceiveEvent(byte cmd, ref byte[] databuf, int datalen)
        {

            if (cmd == SGlobalVariable.CI_SimplePram1)
            {
                if (databuf[1] == SGlobalVariable.ToolsVersion)
                {
                    com_Parameter = (SGlobalVariable.tSimpleFcParameter)BytesToStruts(databuf, 2, com_Parameter.GetType());
                    // Only the first packet after a request seeds the local copy. Later packets
                    // leave the user's edits alone.
                    if (RequrestParameter)
                    {
                        RequrestParameter = false;
                        tmp_Parameter = (SGlobalVariable.tSimpleFcParameter)BytesToStruts(databuf, 2, tmp_Parameter.GetType());
                    }
                    
                    // Later assignments to the status label overwrite earlier ones. The
                    // save-confirmed message beats the compare result, and a sensor error beats a
                    // compass error.
                    if (CompareData())
                    {
                        if (L_State_MsgOut != null) L_State_MsgOut.Content = Application.Current.Resources.MergedDictionaries[0]["LS_SaveRequest"].ToString();//"有参数尚未保存";
                    }
                    else
                    {
                        if (L_State_MsgOut != null)L_State_MsgOut.Content = DateTime.Now.ToLongTimeString() + " " + Application.Current.Resources.MergedDictionaries[0]["LS_ReadOk"].ToString();
                    }

                    // Flag 1 matches the value WriteParameter puts in byte 0, and it is reported
                    // as a completed save.
                    if (databuf[0] == 1)
                    {
                        if (L_State_MsgOut != null) L_State_MsgOut.Content = DateTime.Now.ToLongTimeString() + " " + Application.Current.Resources.MergedDictionaries[0]["LS_SaveOk"].ToString();// "保存成功!"; 
                    }

                    if (L_State_MsgOut != null)
                    {
                        int state2 = com_Parameter.State2;
                        if ((state2 & 0x80) > 0) L_State_MsgOut.Content = DateTime.Now.ToLongTimeString() + " " + Application.Current.Resources.MergedDictionaries[0]["LS_MagneticErr"].ToString();// "罗盘数据异常";
                        if ((state2 & 0x40) > 0) L_State_MsgOut.Content = DateTime.Now.ToLongTimeString() + " " + Application.Current.Resources.MergedDictionaries[0]["LS_SensorErr"].ToString();// "传感器数据异常";
                    }                 
                }
                else 
                {
                    // The firmware version is shown in tenths. For example, a version byte of 23
                    // appears as "2.3". The mismatch also clears any pending save.
                    if (L_State_MsgOut != null)L_State_MsgOut.Content = DateTime.Now.ToLongTimeString() + " " + Application.Current.Resources.MergedDictionaries[0]["LS_ToolsVerErr"].ToString() + (databuf[1] / 10.0).ToString("F1");// 调参工具与飞控软件版本不相符,飞控固件版本:
                    ReqSave = false;
                }

                if (UpdateParamterToUI != null)
                {
                    // If a handler returns false, the next valid packet reloads the local copy.
                    if (UpdateParamterToUI(ReqSave, ref tmp_Parameter, ref com_Parameter) == false)
                        RequrestParameter = true;
                }

            }
        }
         

        public void ReadParameter(byte TestMotorNum)
        {
            // Flag 0 marks a read. TestMotorNum is sent as the third byte.
            byte[] buf = { 0, SGlobalVariable.ToolsVersion, TestMotorNum };
            SGlobalVariable.mUsbCommunication.SenderPackToUsart(ref buf, SGlobalVariable.CI_SimplePram1, 3);
        }

        public void WriteParameter()
        {
            // The whole tmp_Parameter struct is serialised, matching the record that
            // Evnet_IsReceiveEvent parses from byte 2.
            byte[] data = StrutsToBytes(tmp_Parameter, tmp_Parameter.GetType());
            byte[] buf = new byte[2+data.Length];
            buf[0] = 1;
            buf[1] = SGlobalVariable.ToolsVersion;
            Array.Copy(data, 0, buf, 2, data.Length);
            
            SGlobalVariable.mUsbCommunication.SenderPackToUsart(ref buf, SGlobalVariable.CI_SimplePram1, buf.Length);
            
        }




    }
 
}
