/*
 * Detects a specific USB HID receiver and reports device-tree changes to a WPF window.
 * HasUSBReceiver scans the HID devices once per call for a matching manufacturer and product name.
 * USBDeviceChecker hooks a window's message loop in its constructor, fires
 * USBDeviceChangedCallBack on each device-node change and removes the hook in Dispose; a
 * subscriber can then call HasUSBReceiver again to see whether the receiver came or went.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.Windows;

namespace Rain
{
    class USBDeviceUtils
    {
        /// <summary>
        /// vendorID goes to HidDeviceLoader.GetDevices, where null leaves the vendor unfiltered;
        /// deviceVersion receives the matched device's ProductName and stays null when nothing
        /// matches.
        /// </summary>
        public static bool HasUSBReceiver(out string deviceVersion,int? vendorID = null)
        {
            deviceVersion = null;
            bool hasReceiver = false;

            // An exception from the loader or from reading any device's properties ends the whole
            // search with false.
            try
            {
                IEnumerable<HidDevice> list = new HidDeviceLoader().GetDevices(vendorID);

                if (list != null)
                {
                    List<HidDevice> devList = new List<HidDevice>(list); 
                    for (int i = 0; i < devList.Count; i++)
                    {
                        // The first device whose Manufacturer and ProductName both match, ignoring
                        // case, ends the scan.
                        if (devList[i] != null
                            && string.Equals(devList[i].Manufacturer, "EvdeTix", StringComparison.OrdinalIgnoreCase)
                            && string.Equals(devList[i].ProductName, "USB Receiver R1", StringComparison.OrdinalIgnoreCase))
                        {
                            deviceVersion = devList[i].ProductName;
                            hasReceiver = true;
                            break;
                        }
                    }
                }
            }
            catch { }

            return hasReceiver;
        }
    }

    public class USBDeviceChecker : IDisposable
    {
        public const Int32 WM_DEVICECHANGE = 0x0219;  // 设备状态改变
        public const Int32 DBT_DEVICEARRIVAL = 0x8000;  // 当安装了一个在系统中注册的设备或介质时发送.   
        public const Int32 DBT_CONFIGCHANGECANCELED = 0x0019;  // 请求更改当前的配置（或取消停靠硬件）已经被取消时发送。
        public const Int32 DBT_CONFIGCHANGED = 0x0018; // 当前的配置发生了更改时发送，由于停靠或取消停靠。
        public const Int32 DBT_CUSTOMEVENT = 0x8006;  //用户定义的设备特定事件发生时发送。
        public const Int32 DBT_DEVICEQUERYREMOVE = 0x8001;  //许可程序或组件准备删除设备或介质。所有申请接收此通知关闭设备的句柄。
        public const Int32 DBT_DEVICEQUERYREMOVEFAILED = 0x8002;  //请求删除设备或介质已被取消。
        public const Int32 DBT_DEVICEREMOVECOMPLETE = 0x8004;  //从系统中删除一个设备或介质。
        public const Int32 DBT_DEVICEREMOVEPENDING = 0x8003; //要从系统中删除一个设备或介质。
        public const Int32 DBT_DEVICETYPESPECIFIC = 0x8005;   //设备特定事件发生。
        public const Int32 DBT_DEVNODES_CHANGED = 0x0007;  //有添加或删除更改系统硬件的设备。
        public const Int32 DBT_QUERYCHANGECONFIG = 0x0017;  //请求更改当前的配置（停靠或取消停靠硬件）。
        public const Int32 DBT_USERDEFINED = 0xFFFF;    //定义由用户定义的事件。

        /// <summary>
        /// Handlers get no arguments, only the signal that something changed, and must query the
        /// devices themselves.
        /// </summary>
        public delegate void USBDeviceChangedHanlder();
        public event USBDeviceChangedHanlder USBDeviceChangedCallBack;

        /// <summary>
        /// Kept so Dispose can remove the same delegate; null after removal or when the constructor
        /// found no HwndSource.
        /// </summary>
        System.Windows.Interop.HwndSourceHook _processUSBMsg;

        IntPtr _hWnd = IntPtr.Zero;

        public USBDeviceChecker(Window wnd)
        {
            // The window must already have a handle, for example after SourceInitialized;
            // otherwise Handle is zero, FromHwnd returns null and no hook is added, so the
            // callback never fires.
            _hWnd = new System.Windows.Interop.WindowInteropHelper(wnd).Handle;

            System.Windows.Interop.HwndSource _hwndSource = System.Windows.Interop.HwndSource.FromHwnd(_hWnd);
            if (_hwndSource != null)
            {
                _processUSBMsg = new System.Windows.Interop.HwndSourceHook(ProcessUSBMsg);
                _hwndSource.AddHook(_processUSBMsg);
            }
        }

        //
        // 摘要: 监听USB
        // 参数: hwnd: 处理窗口消息的句柄
        // msg: 窗口消息
        // wParam: 附加的消息信息
        // lParam: 附加的消息信息
        // handled: 是否不继续调用下面的消息处理器
        //
        //
        // 返回结果: 返回代表指定窗口消息响应的System.IntPtr值
        public IntPtr ProcessUSBMsg(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam,
            ref bool handled)
        {
            if (USBDeviceChangedCallBack != null)
            {
                try
                {
                    if (msg == WM_DEVICECHANGE)
                    {
                        int devType = wParam.ToInt32();
                        // Only DBT_DEVNODES_CHANGED in wParam raises the callback; other
                        // WM_DEVICECHANGE codes are ignored.
                        if (devType == DBT_DEVNODES_CHANGED)
                        {
                            // Runs on the window's UI thread during message processing; an
                            // exception from a handler is swallowed by the catch.
                            USBDeviceChangedCallBack();
                        }
                    }
                }
                catch { }
            }

            // handled is never set and zero is returned, so other hooks and the window's normal
            // processing still see every message.
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            if (_processUSBMsg != null)
            {
                // If the window's HwndSource is already gone, the hook is not removed here and the
                // field stays set, so a later Dispose tries again.
                System.Windows.Interop.HwndSource _hwndSource = System.Windows.Interop.HwndSource.FromHwnd(_hWnd);
                if (_hwndSource != null)
                {
                    _hwndSource.RemoveHook(_processUSBMsg);
                    _processUSBMsg = null;
                }
            }
        }
    }
}
