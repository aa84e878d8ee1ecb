/*
 * Wraps a native audio DLL that plays a file through a named preset and sound device, manages
 * stored presets, and lists devices and presets through callbacks that collect names into lists.
 * While processing runs, a DispatcherTimer polls meter levels every 33 ms and hands them to
 * OnPresetMeterData, through the dispatcher given to Init when there is one. Parameter edits made
 * while nothing is processing are queued as PendingParam entries and replayed by ProcessStart once
 * the native start succeeds. Loading or saving a preset discards that queue. The isProcessing
 * flag, set by ProcessStart and cleared by ProcessStop, decides whether a setter queues its value
 * or calls the DLL.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Collections;
using System.Threading;

namespace DraneLia
{
    /// <summary>
    /// Tags a queued parameter so ProcessStart knows which typed setter to replay it through and
    /// which type to unbox its Value as.
    /// </summary>
    public enum PendingParamType
    {
        Bool,
        Byte,
        Double
    }

    /// <summary>
    /// Receives the meter levels on each timer tick.
    /// </summary>
    public delegate void OnPresetMeterDataCallback(PresetLevels levels);

    /// <summary>
    /// Native code calls this once per preset name, with the cdecl convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnCalraraPresetCallback(string Name);

    /// <summary>
    /// Preset values as the engine reads and writes them; MainWindow looks the fields up by name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Preset
    {
        /// <summary>
        /// With sequential layout the field order and types here are the memory layout the native
        /// side reads and writes, so reordering, adding or retyping a field changes what every
        /// preset load and save exchanges.
        /// </summary>
        public double inputgainl;
        public double inputgainr;
        public double wbdrive;
        public double lodrive;
        public double middrive;
        public double hidrive;
        public double bassphat;
        public double bassdeep;
        public double mixlow;
        public double mixmiddle;
        public double mixhigh;
        public double finallimit;
        public double outputgainl;
        public double outputgainr;
        /// <summary>
        /// With default struct marshalling each bool field travels as a 4-byte Win32 BOOL, not a
        /// single byte.
        /// </summary>
        public bool wbgate;
        public bool logate;
        public bool midgate;
        public bool higate;
        public uint wbrelease;
        public uint lorelease;
        public uint midrelease;
        public uint hirelease;
        public uint outputfilter;
    }

    /// <summary>
    /// Meter levels and playback progress, in bytes of the file, reported by the engine.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PresetLevels
    {
        /// <summary>
        /// As in Preset, field order and types here must match the structure the native
        /// GetPresetLevels fills.
        /// </summary>
        public bool isPlaying;
        public bool wbControl;
        public bool loControl;
        public bool midControl;
        public bool hiControl;
        public uint inL;
        public uint inR;
        public uint outL;
        public uint outR;
        public uint wbMeter;
        public uint loMeter;
        public uint midMeter;
        public uint hiMeter;
        public uint finL;
        public uint finR;
        public double bytesProcessed;
        public double bytesTotal;
    }

    /// <summary>
    /// Value is boxed, and ProcessStart unboxes it with the exact type named by Type, so the boxed
    /// value must be a bool, byte or double matching that tag; the three setters box their argument
    /// with the matching tag.
    /// </summary>
    public struct PendingParam
    {
        public PendingParamType Type;
        public uint Id;
        public Object Value;

        public PendingParam(PendingParamType Type, uint Id, Object Value)
        {
            this.Type = Type;
            this.Id = Id;
            this.Value = Value;
        }
    }
    /// <summary>
    /// Holds one set of per-instance state (timer, queued parameters, name lists) over native entry
    /// points that are static, so every instance drives the same native engine.
    /// </summary>
    public class AudioFileProcessor
    {
        /// <summary>
        /// Functions returning bool are marked I1, so the native side returns a one-byte boolean;
        /// bool parameters without MarshalAs, such as Loop and bOn, are passed as 4-byte BOOLs.
        /// </summary>
        [DllImport("PresetEditorDll.dll", EntryPoint = "Init", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        extern static private bool DllInit();
        [DllImport("PresetEditorDll.dll", EntryPoint = "Destroy", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        extern static private bool DllDestroy();
        [DllImport("PresetEditorDll.dll", EntryPoint = "ProcessStart", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        extern static private bool DllProcessStart(string FilePath, double StartPosition, double EndPosition, bool Loop,
                                                   string CalraraPreset, string SoundDevice);
        [DllImport("PresetEditorDll.dll", EntryPoint = "ProcessStop", CallingConvention = CallingConvention.Cdecl)]
        extern static private void DllProcessStop();
        /// <summary>
        /// The native result is marshalled into a managed string by the runtime.
        /// </summary>
        [DllImport("PresetEditorDll.dll", EntryPoint = "LastError", CallingConvention = CallingConvention.Cdecl)]
        extern static private string DllLastError();
        [DllImport("PresetEditorDll.dll", EntryPoint = "GetFileDuration", CallingConvention = CallingConvention.Cdecl)]
        extern static private double DllGetFileDuration(string FilePath);
        [DllImport("PresetEditorDll.dll", EntryPoint = "IsLicenseValid", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        extern static private bool DllIsLicenseValid();
        [DllImport("PresetEditorDll.dll", EntryPoint = "GetPresetLevels", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        extern static private bool DllGetPresetLevels(out PresetLevels levels);
        [DllImport("PresetEditorDll.dll", EntryPoint = "SetPresetLevelSize", CallingConvention = CallingConvention.Cdecl)]
        extern static private void DllSetPresetLevelSize(uint nIOMeterSize, int nIOMeterDB, uint nOtherMeterSize, int nOtherMeterDB);
        [DllImport("PresetEditorDll.dll", EntryPoint = "LoadCalraraPreset", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        extern static private bool DllLoadCalraraPreset(string Name, out Preset preset);
        [DllImport("PresetEditorDll.dll", EntryPoint = "SaveCalraraPreset", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        extern static private bool DllSaveCalraraPreset(string Name, ref Preset preset);
        [DllImport("PresetEditorDll.dll", EntryPoint = "CopyCalraraPreset", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        extern static private bool DllCopyCalraraPreset(string OldName, string NewName);
        [DllImport("PresetEditorDll.dll", EntryPoint = "RenameCalraraPreset", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        extern static private bool DllRenameCalraraPreset(string OldName, string NewName);
        [DllImport("PresetEditorDll.dll", EntryPoint = "DeleteCalraraPreset", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        extern static private bool DllDeleteCalraraPreset(string Name);
        [DllImport("PresetEditorDll.dll", EntryPoint = "CreateCalraraPreset", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        extern static private bool DllCreateCalraraPreset(string Name);
        [DllImport("PresetEditorDll.dll", EntryPoint = "SetPresetParamDouble", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        extern static private bool DllSetPresetParamDouble(uint nParamId, double d);
        [DllImport("PresetEditorDll.dll", EntryPoint = "SetPresetParamBool", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        extern static private bool DllSetPresetParamBool(uint nParamId, bool bOn);
        [DllImport("PresetEditorDll.dll", EntryPoint = "SetPresetParamByte", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        extern static private bool DllSetPresetParamByte(uint nParamId, byte val);
        /// <summary>
        /// Registers the delegate the native side calls once per device name during
        /// DllEnumAudioDevices.
        /// </summary>
        [DllImport("PresetEditorDll.dll", EntryPoint = "EnumAudioDevicesSetCallback", CallingConvention = CallingConvention.Cdecl)]
        extern static private void DllEnumAudioDevicesSetCallback(MulticastDelegate callback);
        [DllImport("PresetEditorDll.dll", EntryPoint = "EnumAudioDevices", CallingConvention = CallingConvention.Cdecl)]
        extern static private void DllEnumAudioDevices();
        [DllImport("PresetEditorDll.dll", EntryPoint = "EnumCalraraPresetsSetCallback", CallingConvention = CallingConvention.Cdecl)]
        extern static private void DllEnumCalraraPresetsSetCallback(MulticastDelegate callback);
        [DllImport("PresetEditorDll.dll", EntryPoint = "EnumCalraraPresets", CallingConvention = CallingConvention.Cdecl)]
        extern static private void DllEnumCalraraPresets();

        /// <summary>
        /// The dispatcher stays null until Init is called; until then meter callbacks run directly
        /// on the timer's thread.
        /// </summary>
        public AudioFileProcessor()
        {
            levels = new PresetLevels();
            audioDevices = new ArrayList();
            calraraPresets = new ArrayList();
            pendingParameters = new ArrayList();
            isProcessing = false;
        }
        /// <summary>
        /// Stores the dispatcher that OnTimerEvent uses to post meter data, then returns the native
        /// initialisation result.
        /// </summary>
        public Boolean Init(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
            return DllInit();
        }
        public Boolean Destroy()
        {
            return DllDestroy();
        }
        public string LastError()
        {
            return DllLastError();
        }
        public Boolean ProcessStart(string FilePath, double StartPosition, double EndPosition, string CalraraPreset, string SoundDevice)
        {
            // Looping is always requested; positions are passed through unchanged.
            Boolean bProcessStarted = DllProcessStart(FilePath, StartPosition, EndPosition, true, CalraraPreset, SoundDevice);
            if (bProcessStarted)
            {
                // start our timer, stopping one left by a start without a stop
                if (dt != null)
                    dt.Stop();
                // The timer belongs to the dispatcher of the thread calling ProcessStart, so its
                // ticks run on that thread.
                dt = new DispatcherTimer();
                // 33 ms gives roughly 30 meter updates per second.
                dt.Interval = new TimeSpan(0, 0, 0, 0, 33);
                dt.Tick += new EventHandler(OnTimerEvent);
                dt.Start();
                // Must be set before the replay below: otherwise each setter would queue its value
                // again into pendingParameters while it is being enumerated, which makes the
                // foreach throw.
                this.isProcessing = true;
                // check if we have pending parameters, we will send them after 100ms, since dll has bug
                // and new preset is only loaded if not busy.
                if (pendingParameters.Count > 0)
                {
                    // Blocks the calling thread for the full 100 ms.
                    Thread.Sleep(100);
                    // Replays in the order the edits were made, so when one Id was set twice, the
                    // later value is sent last.
                    foreach (PendingParam pp in pendingParameters)
                    {
                        switch (pp.Type)
                        {
                            case PendingParamType.Bool:
                                SetPresetParamBool(pp.Id, (bool)pp.Value);
                                break;
                            case PendingParamType.Byte:
                                SetPresetParamByte(pp.Id, (byte)pp.Value);
                                break;
                            case PendingParamType.Double:
                                SetPresetParamDouble(pp.Id, (double)pp.Value);
                                break;
                        }
                    }
                    // Cleared even when some native setter returned false, since those results are
                    // not checked.
                    pendingParameters.Clear();
                }
            }
            // On failure no timer is started, isProcessing stays false and the queue is kept for
            // the next start.
            return bProcessStarted;
        }
        /// <summary>
        /// The stopped timer is kept in dt and replaced by the next ProcessStart; from here on,
        /// setters queue again.
        /// </summary>
        public void ProcessStop()
        {
            // stop timer
            if (dt != null)
            {
                dt.Stop();
            }
            this.isProcessing = false;
            DllProcessStop();
        }
        public Boolean LoadCalraraPreset(string Name, out Preset preset)
        {
            // Queued edits are dropped so they are not replayed over the newly loaded values at
            // the next start.
            pendingParameters.Clear();
            return DllLoadCalraraPreset(Name, out preset);
        }
        public Boolean SaveCalraraPreset(string Name, ref Preset preset)
        {
            // Queued edits are dropped after this call; the preset goes by ref, so the native side
            // may write back into it.
            pendingParameters.Clear();
            return DllSaveCalraraPreset(Name, ref preset);
        }
        public Boolean CopyCalraraPreset(string OldName, string NewName)
        {
            return DllCopyCalraraPreset(OldName, NewName);
        }
        public Boolean RenameCalraraPreset(string OldName, string NewName)
        {
            return DllRenameCalraraPreset(OldName, NewName);
        }
        public Boolean DeleteCalraraPreset(string Name)
        {
            return DllDeleteCalraraPreset(Name);
        }
        public Boolean CreateCalraraPreset(string Name)
        {
            return DllCreateCalraraPreset(Name);
        }
        public double GetFileDuration(string FilePath)
        {
            return DllGetFileDuration(FilePath);
        }

        public Boolean IsLicenseValid()
        {
            return DllIsLicenseValid();
        }
        /// <summary>
        /// Runs on every timer tick; the levels field is overwritten even when the native call
        /// returns false, since that result is not checked.
        /// </summary>
        private void OnTimerEvent(object sender, EventArgs e)
        {
            // always update our levels meter
            DllGetPresetLevels(out levels);

            // update UI if we have function callback
            if (OnPresetMeterData != null)
            {
                // call functio on main UI thread
                if (dispatcher == null)
                {
                    OnPresetMeterData(levels);
                }
                else
                {
                    // BeginInvoke posts the call without waiting; levels is boxed into the
                    // argument array, so the callback gets a copy of this tick's values even if
                    // the next tick overwrites the field first.
                    dispatcher.BeginInvoke(OnPresetMeterData, new object[] { this.levels });
                }
            }
        }
        public void SetPresetLevelSize(uint nIOMeterSize, int nIOMeterDB, uint nOtherMeterSize, int nOtherMeterDB)
        {
            DllSetPresetLevelSize(nIOMeterSize, nIOMeterDB, nOtherMeterSize, nOtherMeterDB);
        }
        /// <summary>
        /// While not processing, the value is queued and true is returned without the DLL seeing
        /// it; only while processing does the caller get the native result. Repeated calls for one
        /// Id all stay queued.
        /// </summary>
        public Boolean SetPresetParamDouble(uint nParamId, double d)
        {
            // if we are not yet in processing, we will store them as pending until this is done
            if (!isProcessing)
            {
                pendingParameters.Add(new PendingParam(PendingParamType.Double, nParamId, d));
                return true;
            }
            return DllSetPresetParamDouble(nParamId, d);
        }
        /// <summary>
        /// Same queue-or-send rule as SetPresetParamDouble, tagged Bool.
        /// </summary>
        public Boolean SetPresetParamBool(uint nParamId, bool d)
        {
            // if we are not yet in processing, we will store them as pending until this is done
            if (!isProcessing)
            {
                pendingParameters.Add(new PendingParam(PendingParamType.Bool, nParamId, d));
                return true;
            }
            return DllSetPresetParamBool(nParamId, d);
        }
        /// <summary>
        /// Same queue-or-send rule, tagged Byte so the replay unboxes it as a byte.
        /// </summary>
        public Boolean SetPresetParamByte(uint nParamId, byte d)
        {
            // if we are not yet in processing, we will store them as pending until this is done
            if (!isProcessing)
            {
                pendingParameters.Add(new PendingParam(PendingParamType.Byte, nParamId, d));
                return true;
            }
            return DllSetPresetParamByte(nParamId, d);
        }

        /// <summary>
        /// Called by the native side once per device name while DllEnumAudioDevices runs.
        /// </summary>
        public void EnumAudioDeviceCallback(string Name)
        {
            audioDevices.Add(Name);
        }
        /// <summary>
        /// Names are sorted and copied right after DllEnumAudioDevices returns, so only callbacks
        /// made before it returns are included; with no devices the result is an empty array.
        /// </summary>
        public string[] EnumAudioDevices()
        {
            audioDevices.Clear();
            OnAudioDeviceCallback callback = new OnAudioDeviceCallback(this.EnumAudioDeviceCallback);
            DllEnumAudioDevicesSetCallback(callback);
            DllEnumAudioDevices();
            // ArrayList.Sort uses the default string comparer, which depends on the current
            // culture.
            audioDevices.Sort();
            return audioDevices.ToArray(typeof(string)) as string[];
        }
        public void EnumCalraraPresetCallback(string Name)
        {
            calraraPresets.Add(Name);
        }
        /// <summary>
        /// Same collect, sort and copy sequence as EnumAudioDevices, for preset names.
        /// </summary>
        public string[] EnumCalraraPresets()
        {
            calraraPresets.Clear();
            OnCalraraPresetCallback callback = new OnCalraraPresetCallback(this.EnumCalraraPresetCallback);
            DllEnumCalraraPresetsSetCallback(callback);
            DllEnumCalraraPresets();
            calraraPresets.Sort();
            return calraraPresets.ToArray(typeof(string)) as string[];
        }
        /// <summary>
        /// Set by the caller; when null, ticks still poll levels but notify no one.
        /// </summary>
        public OnPresetMeterDataCallback OnPresetMeterData;
        DispatcherTimer dt;
        Dispatcher dispatcher;
        PresetLevels levels;
        ArrayList audioDevices;
        ArrayList calraraPresets;
        /// <summary>
        /// Holds boxed PendingParam values queued while isProcessing is false.
        /// </summary>
        ArrayList pendingParameters;
        Boolean isProcessing;
    }
}
