/*
 * Reads and edits the Windows boot configuration store through the WMI BcdStore and BcdObject
 * classes in root\WMI. It creates loader and device-option objects, fills their string, boolean,
 * integer and device elements, and puts entries into the boot manager's menu order, default and
 * timeout. Each public method opens the store through OpenStore and opens the objects it needs by
 * GUID through OpenObject. It then invokes an element method with a parameter block from
 * GetMethodParameters and disposes what it opened in finally blocks. The only state shared across
 * calls is StoreFileOverride, which every OpenStore reads. NtPathForDrive alone goes to kernel32
 * instead of WMI, turning a drive letter into a \Device\ path for the partition and parent device
 * setters.
 */
namespace ValriNo.Core {
    using System;
    using System.IO;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Methods that create objects return the new GUID as a string, which callers pass back as
    /// objectId or entryGuid to the setters and menu methods here.
    /// </summary>
    public static class BcdWmi {
        /// <summary>
        /// Numeric object and element type codes sent as the Type parameter of CreateObject,
        /// EnumerateObjects and the Get/Set element methods; each method below uses them only by
        /// name.
        /// </summary>
        public const uint TypeOSLoader = 0x10200003;
        public const uint TypeBootMgr = 0x10100001;
        public const uint ElementDevice = 0x11000001;
        public const uint ElementPath = 0x12000002;
        public const uint ElementDescription = 0x12000004;
        public const uint ElementSystemRoot = 0x22000002;
        public const uint ElementOsDevice = 0x21000001;
        public const uint ElementWinpe = 0x26000022;
        public const uint ElementDetectHal = 0x26000010;
        public const uint ElementDisplayOrder = 0x24000001;
        public const uint ElementTimeout = 0x25000004;
        public const uint ElementDefault = 0x23000003;
        /// <summary>
        /// Fixed object identifiers opened directly by Id, so these two objects are reached without
        /// enumerating the store.
        /// </summary>
        public const string BootMgrGuid = "{9dea862c-5cdd-4e70-acc1-f32b344d4795}";
        public const string RamdiskOptionsGuid = "{ae5534e0-a924-466c-b836-758539a3ee3a}";
        public const uint TypeRamdiskOptions = 0x30000000;
        public const uint ElementRamdiskSdiDevice = 0x31000003;
        public const uint ElementRamdiskSdiPath = 0x32000004;

        /// <summary>
        /// Mutable static read by every OpenStore call, so changing it redirects all later calls in
        /// the process; null is sent to OpenStore as an empty File string, anything else is passed
        /// through as the store file.
        /// </summary>
        public static string StoreFileOverride = null;

        // ---------------- 卷设备路径 ----------------
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int QueryDosDeviceW(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

        // ---------------- WMI BCD ----------------

        private static ManagementObject OpenStore() {
            // Connects to the local machine's root\WMI namespace on every call; no scope or store
            // is cached between methods.
            ManagementScope scope = new ManagementScope(@"\\.\root\WMI");
            scope.Connect();
            ManagementClass storeClass = new ManagementClass(scope, new ManagementPath("BcdStore"), null);
            ManagementBaseObject p = storeClass.GetMethodParameters("OpenStore");
            p["File"] = StoreFileOverride == null ? "" : StoreFileOverride;
            // OpenStore is a static method, so it is invoked on the BcdStore class, and the opened
            // store comes back as an embedded object in the Store output.
            ManagementBaseObject r = storeClass.InvokeMethod("OpenStore", p, null);
            ManagementBaseObject storeRef = (ManagementBaseObject)r["Store"];
            if (storeRef == null) throw new Exception("无法打开 BCD 存储");
            // The returned reference is rebound by its __RELPATH and fetched with Get so that
            // instance methods such as OpenObject and CreateObject can be invoked on it.
            ManagementObject store = new ManagementObject(scope, new ManagementPath((string)storeRef["__RELPATH"]), null);
            store.Get();
            return store;
        }

        /// <summary>
        /// Shared by every method that works on one object: it turns a GUID string into a live
        /// BcdObject bound to the same scope as the store. A null Object result throws, which
        /// callers either let propagate or catch to treat the object as missing.
        /// </summary>
        private static ManagementObject OpenObject(ManagementObject store, string id) {
            ManagementBaseObject p = store.GetMethodParameters("OpenObject");
            p["Id"] = id;
            ManagementBaseObject r = store.InvokeMethod("OpenObject", p, null);
            ManagementBaseObject objRef = (ManagementBaseObject)r["Object"];
            if (objRef == null) throw new Exception("无法打开 BCD 对象: " + id);
            ManagementObject obj = new ManagementObject(store.Scope, new ManagementPath((string)objRef["__RELPATH"]), null);
            obj.Get();
            return obj;
        }

        /// <summary>
        /// Creates a new loader object of TypeOSLoader, writes its description, and returns the
        /// GUID read back from the returned reference. A missing reference or empty GUID throws,
        /// and the store is disposed in every case.
        /// </summary>
        public static string CreateOSLoader(string description, Action<string> log) {
            ManagementObject store = OpenStore();
            try {
                ManagementBaseObject p = store.GetMethodParameters("CreateObject");
                p["Id"] = "";
                p["Type"] = TypeOSLoader;
                ManagementBaseObject r = store.InvokeMethod("CreateObject", p, null);
                ManagementBaseObject objRef = (ManagementBaseObject)r["Object"];
                if (objRef == null) throw new Exception("创建 PE 启动项失败");
                string id = (string)objRef["Id"];
                if (string.IsNullOrEmpty(id)) throw new Exception("创建 PE 启动项失败: 未返回 GUID");
                // The description is set through a freshly opened instance, because the reference
                // returned by CreateObject is not bound for method calls.
                using (ManagementObject obj = OpenObject(store, id))
                    SetString(obj, ElementDescription, description);
                if (log != null) log("PE 启动项已创建: " + id);
                return id;
            } finally { store.Dispose(); }
        }

        /// <summary>按描述查找已存在的 OSLoader, 存在返回其 Id, 否则返回空串。</summary>
        public static string FindOSLoaderByDescription(string description) {
            // Opens its own store, so a caller that already holds one, like
            // GetSystemPartitionDevicePath, has two stores open at once.
            ManagementObject store = OpenStore();
            try {
                ManagementBaseObject p = store.GetMethodParameters("EnumerateObjects");
                p["Type"] = TypeOSLoader;
                ManagementBaseObject r = store.InvokeMethod("EnumerateObjects", p, null);
                ManagementBaseObject[] objs = (ManagementBaseObject[])r["Objects"];
                // A null Objects array is treated as no loaders and gives the empty string.
                if (objs == null) return "";
                // Each loader is opened and its description compared case-insensitively, and the
                // first match in enumeration order wins. An entry that cannot be opened or read is
                // skipped by the empty catch instead of ending the search.
                foreach (ManagementBaseObject o in objs) {
                    string id = (string)o["Id"];
                    if (string.IsNullOrEmpty(id)) continue;
                    try {
                        ManagementObject obj = OpenObject(store, id);
                        string desc = GetString(obj, ElementDescription);
                        obj.Dispose();
                        if (string.Equals(desc, description, StringComparison.OrdinalIgnoreCase)) return id;
                    } catch { /* ignore */ }
                }
                return "";
            } finally { store.Dispose(); }
        }

        /// <summary>取 BCD 中第一个 OSLoader 的 Id, 没有返回空串。</summary>
        public static string FindFirstOSLoader() {
            ManagementObject store = OpenStore();
            try {
                ManagementBaseObject p = store.GetMethodParameters("EnumerateObjects");
                p["Type"] = TypeOSLoader;
                ManagementBaseObject r = store.InvokeMethod("EnumerateObjects", p, null);
                ManagementBaseObject[] objs = (ManagementBaseObject[])r["Objects"];
                // First means index 0 of the array as WMI returns it; no sorting is applied, and
                // an empty GUID there is reported as "".
                if (objs != null && objs.Length > 0) {
                    string id = (string)objs[0]["Id"];
                    return string.IsNullOrEmpty(id) ? "" : id;
                }
                return "";
            } finally { store.Dispose(); }
        }

        /// <summary>删除指定 GUID 的 BCD 对象, 失败时忽略。</summary>
        public static void DeleteObject(string id) {
            // Null or empty ids return at once; every later failure, including failing to open the
            // store, is swallowed, so the caller cannot tell whether the object was removed.
            if (string.IsNullOrEmpty(id)) return;
            try {
                ManagementObject store = OpenStore();
                try {
                    ManagementBaseObject p = store.GetMethodParameters("DeleteObject");
                    p["Id"] = id;
                    store.InvokeMethod("DeleteObject", p, null);
                } finally { store.Dispose(); }
            } catch { /* ignore */ }
        }

        /// <summary>
        /// 确保 {ramdiskoptions} 类型正确并配 SDI 路径与设备。
        /// 已存在则只校验/补齐元素, 只删除并重建"类型错误"的对象。
        /// </summary>
        public static void EnsureRamdiskOptions(Action<string> log) {
            ManagementObject store = OpenStore();
            try {
                // Existence is probed by opening the fixed GUID: any exception from OpenObject or
                // the Type read counts as absent, so any open failure, not only a missing object,
                // leads to the CreateObject step.
                bool exists = false;
                uint curType = 0;
                try {
                    ManagementObject ro = OpenObject(store, RamdiskOptionsGuid);
                    try {
                        object t = ro["Type"];
                        // A null Type reads as 0, which differs from TypeRamdiskOptions, so an
                        // object with no readable type is handled like a wrongly typed one and
                        // deleted.
                        curType = t == null ? 0 : Convert.ToUInt32(t);
                    } finally { ro.Dispose(); }
                    exists = true;
                } catch { exists = false; }

                // A wrongly typed object is deleted before the create step so the same fixed GUID
                // is then created again with TypeRamdiskOptions; a correctly typed object is kept
                // as it is.
                if (exists && curType != TypeRamdiskOptions) {
                    ManagementBaseObject pd = store.GetMethodParameters("DeleteObject");
                    pd["Id"] = RamdiskOptionsGuid;
                    store.InvokeMethod("DeleteObject", pd, null);
                    exists = false;
                    if (log != null) log("{ramdiskoptions} 类型异常(0x" + curType.ToString("X8") + ", 应为 0x30000000), 已删除重建");
                }
                if (!exists) {
                    ManagementBaseObject p = store.GetMethodParameters("CreateObject");
                    p["Id"] = RamdiskOptionsGuid;
                    p["Type"] = TypeRamdiskOptions;
                    store.InvokeMethod("CreateObject", p, null);
                    if (log != null) log("{ramdiskoptions} 缺失, 已按标准类型重建(0x30000000)");
                }

                // Reopened after any delete or create so the elements below go to the current
                // object; only missing elements are written, and values already present are left
                // unchanged.
                ManagementObject opt = OpenObject(store, RamdiskOptionsGuid);
                try {
                    // A missing SDI path element gets the fixed value \boot\boot.sdi, a path with
                    // no drive part.
                    if (!HasElement(opt, ElementRamdiskSdiPath)) {
                        ManagementBaseObject p = opt.GetMethodParameters("SetStringElement");
                        p["Type"] = ElementRamdiskSdiPath;
                        p["String"] = @"\boot\boot.sdi";
                        opt.InvokeMethod("SetStringElement", p, null);
                        if (log != null) log(@"已配置 {ramdiskoptions} SDI 路径: \boot\boot.sdi");
                    }
                    // A missing SDI device is copied from the first loader whose device element
                    // has a Device with a non-null Path; the loop breaks at that loader.
                    if (!HasElement(opt, ElementRamdiskSdiDevice)) {
                        string ntPath = "";
                        try {
                            ManagementBaseObject pe = store.GetMethodParameters("EnumerateObjects");
                            pe["Type"] = TypeOSLoader;
                            ManagementBaseObject re = store.InvokeMethod("EnumerateObjects", pe, null);
                            ManagementBaseObject[] objs = (ManagementBaseObject[])re["Objects"];
                            if (objs != null) {
                                foreach (ManagementBaseObject o in objs) {
                                    string cid = o["Id"] == null ? "" : o["Id"].ToString();
                                    if (cid.Length == 0) continue;
                                    ManagementObject cobj;
                                    // Loaders that cannot be opened are skipped; for opened ones
                                    // the finally below disposes them even when continue or break
                                    // leaves the try.
                                    try { cobj = OpenObject(store, cid); } catch { continue; }
                                    try {
                                        ManagementBaseObject pg = cobj.GetMethodParameters("GetElement");
                                        pg["Type"] = ElementDevice;
                                        ManagementBaseObject rg = cobj.InvokeMethod("GetElement", pg, null);
                                        ManagementBaseObject el = (ManagementBaseObject)rg["Element"];
                                        if (el == null) continue;
                                        ManagementBaseObject dev = (ManagementBaseObject)el["Device"];
                                        if (dev == null) continue;
                                        object pth = dev["Path"];
                                        if (pth != null) { ntPath = pth.ToString(); break; }
                                    } catch { /* ignore */ } finally { cobj.Dispose(); }
                                }
                            }
                        } catch { /* ignore */ }
                        // When no loader gave a path, only a warning is logged and the SDI device
                        // element stays unset; the method does not throw.
                        if (ntPath.Length > 0) {
                            ManagementBaseObject p = opt.GetMethodParameters("SetPartitionDeviceElement");
                            p["Type"] = ElementRamdiskSdiDevice;
                            p["Path"] = ntPath;
                            p["DeviceType"] = 2;
                            p["AdditionalOptions"] = "";
                            opt.InvokeMethod("SetPartitionDeviceElement", p, null);
                            if (log != null) log("已配置 {ramdiskoptions} SDI 设备: " + ntPath);
                        } else {
                            if (log != null) log("警告: 无法探测系统分区设备, 未配置 {ramdiskoptions} SDI 设备");
                        }
                    }
                } finally { opt.Dispose(); }
            } finally { store.Dispose(); }
        }

        /// <summary>
        /// Reports whether GetElement returns an element of this type; any exception also gives
        /// false, so a read failure looks the same as absence to EnsureRamdiskOptions.
        /// </summary>
        private static bool HasElement(ManagementObject entry, uint type) {
            try {
                ManagementBaseObject p = entry.GetMethodParameters("GetElement");
                p["Type"] = type;
                ManagementBaseObject r = entry.InvokeMethod("GetElement", p, null);
                ManagementBaseObject el = (ManagementBaseObject)r["Element"];
                return el != null;
            } catch { return false; }
        }

        /// <summary>
        /// Public form that opens its own store and object by GUID; the private overload below
        /// works on an object the caller already holds, as in CreateOSLoader.
        /// </summary>
        public static void SetString(string objectId, uint type, string value) {
            ManagementObject store = OpenStore();
            try {
                ManagementObject obj = OpenObject(store, objectId);
                try {
                    ManagementBaseObject p = obj.GetMethodParameters("SetStringElement");
                    p["Type"] = type;
                    p["String"] = value;
                    obj.InvokeMethod("SetStringElement", p, null);
                } finally { obj.Dispose(); }
            } finally { store.Dispose(); }
        }

        private static void SetString(ManagementObject entry, uint type, string value) {
            ManagementBaseObject p = entry.GetMethodParameters("SetStringElement");
            p["Type"] = type;
            p["String"] = value;
            entry.InvokeMethod("SetStringElement", p, null);
        }

        /// <summary>
        /// Returns "" both when the element is absent and when it has no String value, so callers
        /// cannot tell those cases from an empty description.
        /// </summary>
        private static string GetString(ManagementObject entry, uint type) {
            ManagementBaseObject p = entry.GetMethodParameters("GetElement");
            p["Type"] = type;
            ManagementBaseObject r = entry.InvokeMethod("GetElement", p, null);
            ManagementBaseObject el = (ManagementBaseObject)r["Element"];
            if (el == null) return "";
            object s = el["String"];
            return s == null ? "" : s.ToString();
        }

        /// <summary>
        /// Opens the store and object by GUID, writes one boolean element, and disposes both; a bad
        /// GUID throws from OpenObject.
        /// </summary>
        public static void SetBoolean(string objectId, uint type, bool value) {
            ManagementObject store = OpenStore();
            try {
                ManagementObject obj = OpenObject(store, objectId);
                try {
                    ManagementBaseObject p = obj.GetMethodParameters("SetBooleanElement");
                    p["Type"] = type;
                    p["Boolean"] = value;
                    obj.InvokeMethod("SetBooleanElement", p, null);
                } finally { obj.Dispose(); }
            } finally { store.Dispose(); }
        }

        /// <summary>
        /// Writes a file device element whose parent is a partition and whose AdditionalOptions
        /// name the fixed ramdisk options object, so that object's SDI settings go with this
        /// device.
        /// </summary>
        public static void SetRamdiskDevice(string objectId, uint type, string wimPathInC, string parentDevicePath) {
            ManagementObject store = OpenStore();
            try {
                ManagementObject obj = OpenObject(store, objectId);
                try {
                    ManagementBaseObject p = obj.GetMethodParameters("SetFileDeviceElement");
                    p["Type"] = type;
                    p["DeviceType"] = 4;
                    // Drops the first two characters, assumed to be a drive letter and colon, and
                    // turns forward slashes into backslashes; for example "C:/sources/boot.wim"
                    // becomes "\sources\boot.wim".
                    p["Path"] = wimPathInC.Substring(2).Replace('/', '\\');
                    p["AdditionalOptions"] = RamdiskOptionsGuid;
                    p["ParentDeviceType"] = 2;
                    p["ParentPath"] = parentDevicePath;
                    p["ParentAdditionalOptions"] = "";
                    obj.InvokeMethod("SetFileDeviceElement", p, null);
                } finally { obj.Dispose(); }
            } finally { store.Dispose(); }
        }

        /// <summary>
        /// Returns an empty array when the display order element is missing, its Ids value is null,
        /// or Ids is not a string array, so callers never get null.
        /// </summary>
        private static string[] GetDisplayOrder(ManagementObject bootmgr) {
            ManagementBaseObject p = bootmgr.GetMethodParameters("GetElement");
            p["Type"] = ElementDisplayOrder;
            ManagementBaseObject r = bootmgr.InvokeMethod("GetElement", p, null);
            ManagementBaseObject el = (ManagementBaseObject)r["Element"];
            if (el == null) return new string[0];
            object ids = el["Ids"];
            if (ids == null) return new string[0];
            if (ids is string[]) return (string[])ids;
            return new string[0];
        }

        /// <summary>
        /// Overwrites the whole list, so callers pass the full new order and not only the entries
        /// that changed.
        /// </summary>
        private static void SetDisplayOrder(ManagementObject bootmgr, string[] ids) {
            ManagementBaseObject p = bootmgr.GetMethodParameters("SetObjectListElement");
            p["Type"] = ElementDisplayOrder;
            p["Ids"] = ids;
            bootmgr.InvokeMethod("SetObjectListElement", p, null);
        }

        /// <summary>
        /// Moves or appends the entry so it ends up last in the boot manager's display order, with
        /// a case-insensitive GUID match.
        /// </summary>
        public static void AddToDisplayOrder(string entryGuid, Action<string> log) {
            ManagementObject store = OpenStore();
            try {
                ManagementObject bootmgr = OpenObject(store, BootMgrGuid);
                try {
                    string[] cur = GetDisplayOrder(bootmgr);
                    int existing = -1;
                    for (int i = 0; i < cur.Length; i++) {
                        if (string.Equals(cur[i], entryGuid, StringComparison.OrdinalIgnoreCase)) { existing = i; break; }
                    }
                    // Nothing is written when the entry is already last; for [A,B,C] with C the
                    // method only logs and returns.
                    if (existing >= 0 && existing == cur.Length - 1) {
                        if (log != null) log("开机菜单已包含该项且位于末尾");
                        return;
                    }
                    // Same length when moving: for [A,B,C] with entry B, existing is 1, the loop
                    // copies A and C into slots 0 and 1, and B fills the last slot, giving
                    // [A,C,B].
                    string[] newList = new string[cur.Length];
                    if (existing >= 0) {
                        int k = 0;
                        for (int i = 0; i < cur.Length; i++) {
                            if (i != existing) newList[k++] = cur[i];
                        }
                        newList[cur.Length - 1] = entryGuid;
                    } else {
                        // Not present: the list grows by one, so [A,B,C] with entry D becomes
                        // [A,B,C,D].
                        newList = new string[cur.Length + 1];
                        Array.Copy(cur, 0, newList, 0, cur.Length);
                        newList[cur.Length] = entryGuid;
                    }
                    SetDisplayOrder(bootmgr, newList);
                    if (log != null) log("已添加到开机启动菜单末尾: " + entryGuid);
                } finally { bootmgr.Dispose(); }
            } finally { store.Dispose(); }
        }

        /// <summary>把 bootmgr 的默认启动项设为指定条目。</summary>
        public static void SetDefaultEntry(string entryGuid, Action<string> log) {
            ManagementObject store = OpenStore();
            try {
                ManagementObject bootmgr = OpenObject(store, BootMgrGuid);
                try {
                    // Sets the boot manager's default element to this GUID by object reference;
                    // the entry's place in the display order is not changed here.
                    ManagementBaseObject p = bootmgr.GetMethodParameters("SetObjectElement");
                    p["Type"] = ElementDefault;
                    p["Id"] = entryGuid;
                    bootmgr.InvokeMethod("SetObjectElement", p, null);
                    if (log != null) log("开机菜单默认选中: " + entryGuid);
                } finally { bootmgr.Dispose(); }
            } finally { store.Dispose(); }
        }

        /// <summary>设开机菜单(bootmgr)倒计时(秒)。</summary>
        public static void SetBootMenuTimeout(uint seconds, Action<string> log) {
            ManagementObject store = OpenStore();
            try {
                ManagementObject bootmgr = OpenObject(store, BootMgrGuid);
                try {
                    ManagementBaseObject p = bootmgr.GetMethodParameters("SetIntegerElement");
                    p["Type"] = ElementTimeout;
                    // The uint seconds value is written unchanged as the timeout integer element.
                    p["Integer"] = seconds;
                    bootmgr.InvokeMethod("SetIntegerElement", p, null);
                    if (log != null) log("开机菜单倒计时: " + seconds + " 秒");
                } finally { bootmgr.Dispose(); }
            } finally { store.Dispose(); }
        }

        /// <summary>读取开机菜单倒计时(秒), 未设置返回 0。</summary>
        public static uint GetBootMenuTimeout() {
            ManagementObject store = OpenStore();
            try {
                ManagementObject bootmgr = OpenObject(store, BootMgrGuid);
                try {
                    ManagementBaseObject p = bootmgr.GetMethodParameters("GetElement");
                    p["Type"] = ElementTimeout;
                    ManagementBaseObject r = bootmgr.InvokeMethod("GetElement", p, null);
                    ManagementBaseObject el = (ManagementBaseObject)r["Element"];
                    // A missing element and a stored 0 both return 0, so the result cannot tell an
                    // unset timeout from a zero one.
                    if (el == null) return 0;
                    object v = el["Integer"];
                    return v == null ? 0u : Convert.ToUInt32(v);
                } finally { bootmgr.Dispose(); }
            } finally { store.Dispose(); }
        }

        /// <summary>从开机菜单(bootmgr displayorder)移除指定条目。</summary>
        public static void RemoveFromDisplayOrder(string entryGuid, Action<string> log) {
            ManagementObject store = OpenStore();
            try {
                ManagementObject bootmgr = OpenObject(store, BootMgrGuid);
                try {
                    string[] cur = GetDisplayOrder(bootmgr);
                    // Counts entries that do not match case-insensitively; every match is removed,
                    // so duplicates go too, and [A,B,a] with entry A becomes [B].
                    int cnt = 0;
                    foreach (string g in cur) {
                        if (!string.Equals(g, entryGuid, StringComparison.OrdinalIgnoreCase)) cnt++;
                    }
                    // If nothing matched, the list is not rewritten and nothing is logged.
                    if (cnt == cur.Length) return; // 不在菜单中
                    string[] newList = new string[cnt];
                    int k = 0;
                    foreach (string g in cur) {
                        if (!string.Equals(g, entryGuid, StringComparison.OrdinalIgnoreCase)) newList[k++] = g;
                    }
                    SetDisplayOrder(bootmgr, newList);
                    if (log != null) log("已从开机菜单移除: " + entryGuid);
                } finally { bootmgr.Dispose(); }
            } finally { store.Dispose(); }
        }

        /// <summary>
        /// 读取系统分区设备路径: 取描述为 "Windows 10" 的 OSLoader, 没有则取第一个 OSLoader,
        /// 返回其设备元素的 Path。
        /// </summary>
        public static string GetSystemPartitionDevicePath() {
            ManagementObject store = OpenStore();
            try {
                // 优先取描述为 Windows 10 的启动项
                string src = FindOSLoaderByDescription("Windows 10");
                if (src.Length == 0) {
                    ManagementBaseObject pl = store.GetMethodParameters("EnumerateObjects");
                    pl["Type"] = TypeOSLoader;
                    ManagementBaseObject rl = store.InvokeMethod("EnumerateObjects", pl, null);
                    ManagementBaseObject[] objs = (ManagementBaseObject[])rl["Objects"];
                    // Fallback is index 0 of the loader enumeration, the same choice
                    // FindFirstOSLoader makes.
                    if (objs != null && objs.Length > 0) {
                        src = (string)objs[0]["Id"];
                    }
                }
                // Throws when neither lookup gives a GUID; the later steps also throw when the
                // loader has no device element or no Device data.
                if (src.Length == 0) throw new Exception("无法探测系统分区设备路径");
                ManagementObject obj = OpenObject(store, src);
                try {
                    ManagementBaseObject pg = obj.GetMethodParameters("GetElement");
                    pg["Type"] = ElementDevice;
                    ManagementBaseObject rg = obj.InvokeMethod("GetElement", pg, null);
                    ManagementBaseObject el = (ManagementBaseObject)rg["Element"];
                    if (el == null) throw new Exception("无法读取系统分区设备");
                    ManagementBaseObject dev = (ManagementBaseObject)el["Device"];
                    if (dev == null) throw new Exception("无法读取系统分区设备数据");
                    object path = dev["Path"];
                    // A device with a null Path gives "", so callers check for an empty string as
                    // well as catching the exceptions.
                    return path == null ? "" : path.ToString();
                } finally { obj.Dispose(); }
            } finally { store.Dispose(); }
        }

        /// <summary>
        /// 把盘符(如 "E")转换为 Windows 卷设备路径 \Device\...(QueryDosDeviceW)。
        /// 失败返回 ""。
        /// </summary>
        public static string NtPathForDrive(string drive) {
            try {
                if (string.IsNullOrEmpty(drive)) return "";
                string d = drive.Trim();
                // Accepts "E" or "E:" with surrounding spaces; "E:\" still has three characters
                // after the colon check and returns "".
                if (d.EndsWith(":", StringComparison.Ordinal)) d = d.Substring(0, d.Length - 1);
                if (d.Length != 1) return "";
                StringBuilder sb = new StringBuilder(1024);
                // The 1024-character buffer receives the drive's device target list; a zero return
                // signals failure and gives "".
                int n = QueryDosDeviceW(d + ":", sb, sb.Capacity);
                if (n == 0) return "";
                string raw = sb.ToString();
                // The result can hold several names separated by nul characters, so only the first
                // is kept.
                int nul = raw.IndexOf('\0');
                if (nul >= 0) raw = raw.Substring(0, nul);
                raw = raw.Trim();
                if (raw.Length == 0) return "";
                // Only a result that starts with \Device\, matched case-insensitively, is
                // returned; any other target gives "".
                if (raw.IndexOf(@"\Device\", StringComparison.OrdinalIgnoreCase) != 0) return "";
                return raw;
            } catch { return ""; }
        }

        /// <summary>创建一个设备选项对象并写入描述, 返回其 GUID("{...}"); 描述写入失败只记日志。</summary>
        public static string CreateDeviceOptions(string description, Action<string> log) {
            // Creates a new object of TypeRamdiskOptions under a GUID chosen by the store, unlike
            // the fixed GUID in EnsureRamdiskOptions. A missing reference or empty GUID throws.
            ManagementObject store = OpenStore();
            string id = "";
            try {
                ManagementBaseObject p = store.GetMethodParameters("CreateObject");
                p["Id"] = "";
                p["Type"] = TypeRamdiskOptions;
                ManagementBaseObject r = store.InvokeMethod("CreateObject", p, null);
                ManagementBaseObject objRef = (ManagementBaseObject)r["Object"];
                if (objRef == null) throw new Exception("WMI 创建设备选项对象失败(未返回对象)");
                id = objRef["Id"] == null ? "" : objRef["Id"].ToString();
                if (id.Length == 0) throw new Exception("WMI 创建设备选项对象失败(未返回 GUID)");
            } finally { store.Dispose(); }
            // A description failure is only logged, so the new GUID is still returned and the
            // object exists without a description.
            try { SetString(id, ElementDescription, description); }
            catch (Exception dsx) { if (log != null) log("设备选项对象 description 写入失败(忽略): " + dsx.Message); }
            return id;
        }

        /// <summary>在指定设备选项对象上设置文件设备元素(本卷路径 + 外层分区设备)。</summary>
        public static void SetFileDevice(string objectId, uint type, uint deviceType, string pathNoDrive, string additionalOptions, uint parentDeviceType, string parentPath) {
            // Caller supplies every device and parent type; null path, options and parent path are
            // sent as "", and forward slashes in the path become backslashes.
            ManagementObject store = OpenStore();
            try {
                ManagementObject obj = OpenObject(store, objectId);
                try {
                    ManagementBaseObject p = obj.GetMethodParameters("SetFileDeviceElement");
                    p["Type"] = type;
                    p["DeviceType"] = deviceType;
                    p["Path"] = (pathNoDrive == null ? "" : pathNoDrive).Replace('/', '\\');
                    p["AdditionalOptions"] = (additionalOptions == null ? "" : additionalOptions);
                    p["ParentDeviceType"] = parentDeviceType;
                    p["ParentPath"] = (parentPath == null ? "" : parentPath);
                    p["ParentAdditionalOptions"] = "";
                    obj.InvokeMethod("SetFileDeviceElement", p, null);
                } finally { obj.Dispose(); }
            } finally { store.Dispose(); }
        }

        /// <summary>
        /// 在指定对象上设置<b>分区设备</b>元素(DeviceType=分区),
        /// 例如 Type=0x31000003 (ramdisksdidevice)。
        /// </summary>
        public static void SetPartitionDevice(string objectId, uint type, string ntPath) {
            ManagementObject store = OpenStore();
            try {
                ManagementObject obj = OpenObject(store, objectId);
                try {
                    ManagementBaseObject p = obj.GetMethodParameters("SetPartitionDeviceElement");
                    p["Type"] = type;
                    // The NT path comes from callers such as NtPathForDrive or
                    // GetSystemPartitionDevicePath, in the \Device\ form; this method passes it on
                    // without checking it.
                    p["Path"] = ntPath;
                    p["DeviceType"] = 2;        // 分区设备
                    p["AdditionalOptions"] = "";
                    obj.InvokeMethod("SetPartitionDeviceElement", p, null);
                } finally { obj.Dispose(); }
            } finally { store.Dispose(); }
        }
    }
}
