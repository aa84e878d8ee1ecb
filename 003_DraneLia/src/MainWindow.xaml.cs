/*
 * Runs a preset editor for an audio processor. It lists the processor's presets, loads one into
 * the static presetValues, builds ten switchable editor sections of custom canvas controls from
 * it, and writes the edited values back on save. Every control reports changes through one of
 * three handlers keyed by a numeric parameter index. Each handler forwards the value to the
 * processor and stores it in a per-section parameter object. Those objects read their starting
 * values from presetValues by field name, so a preset must be loaded before InitializeSections
 * rebuilds the sections. Playback over a chosen time range feeds level callbacks that drive the
 * progress bar and meters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using Microsoft.Win32;

namespace DraneLia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Native window calls, used only by OnSourceInitialized to read and rewrite the frame
        /// styles of this window's HWND.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowLong(IntPtr hwnd, int index);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, uint newStyle);
        /// <summary>
        /// Called only to apply changed frame styles; the flags passed keep position, size and
        /// z-order, so nothing moves.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter,
            int x, int y, int width, int height, uint flags);
        
        /// <summary>
        /// Win32 values. The two GWL indices select the style and extended-style words, and the WS_
        /// values are bits in those words. The SWP_ values are SetWindowPos flags. WM_SYSCOMMAND
        /// with SC_CONTEXTHELP is what the title-bar help button sends.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        private const int SC_CONTEXTHELP = 0xF180;
        private const uint WS_EX_CONTEXTHELP = 0x0400u;
        private const uint WS_MINIMIZEBOX = 0x00020000u;
        private const uint WS_MAXIMIZEBOX = 0x00010000u;
        private const int SWP_NOSIZE = 0x0001;
        private const int SWP_NOMOVE = 0x0002;
        private const int SWP_NOZORDER = 0x0004;
        private const int SWP_FRAMECHANGED = 0x0020;
        private const int WM_SYSCOMMAND = 274;

        /// <summary>
        ///  Defines the web page opened by the hyperlink button.
        /// </summary>
        private const string ProductHomePageLink = "http://www.product-home.example/";
        /// <summary>
        /// Wrapper for a single Calrara preset management.
        /// </summary>
        private AudioFileProcessor audioProcessor = new AudioFileProcessor();
        /// <summary>
        /// Name of the sound card used by the processor.
        /// </summary>
        private string SoundCard = "";
        /// <summary>
        /// Path to the audio file sent to the processor.
        /// </summary>
        private string AudioFile = "";

        /// <summary>
        /// All ten editor pages, indexed like the diagram buttons. Only sections[nSection] is a
        /// child of canvas1 at any time, and InitializeSections replaces the whole array each time
        /// a preset is loaded.
        /// </summary>
        private Section[] sections;
        /// <summary>
        /// The global bypass switch with parameter index 1. It is removed and recreated, in the off
        /// position, by every InitializeSections call.
        /// </summary>
        private OnOffSwitch bypass;
        /// <summary>
        /// Index of the page now shown, shared with the diagram's selected button. It survives
        /// rebuilds, so loading a preset keeps the same page in view.
        /// </summary>
        private uint nSection;
        /// <summary>
        /// When true, each control change is also sent to the processor as it happens;
        /// InitializeGUI sets it to true.
        /// </summary>
        private bool isEditingStream;
        /// <summary>
        /// Name of the preset being edited. It is shown in editTitle and passed to ProcessStart,
        /// and StartPlayback clears it after a successful start.
        /// </summary>
        private string presetName;
        private bool bPresetChanged;
        /// <summary>
        /// Parameter objects for the sections. Each is rebuilt from presetValues in
        /// InitializeSections, updated by the value-change handlers, and copied field by field into
        /// presetValues by btnSave_Click.
        /// </summary>
        private GainParam inParam;
        private AgcParam wbParam;
        private BassParam bassParam;
        private AgcParam loParam;
        private AgcParam midParam;
        private AgcParam hiParam;
        private MixParam mixParam;
        private LimitParam limitParam;
        private OutputParam outParam;
        /// <summary>
        /// The clickable block diagram. It is created once in InitializeGUI and reports page
        /// switches to OnSectionChange.
        /// </summary>
        private SectionDiagram diag;
        /// <summary>
        /// Section pages built on top of the parameter objects above. They are recreated together
        /// whenever a preset is loaded.
        /// </summary>
        private InputSection input;
        private AgcSection wbagc;
        private BassSection bass;
        private XoverSection xover;
        private AgcSection loagc;
        private AgcSection midagc;
        private AgcSection hiagc;
        private MixSection mix;
        private LimitSection limit;
        private OutputSection output;
        private MeterSection meters;
        /// <summary>
        /// Persisted window placement, audio file and sound card, loaded from and saved to
        /// settings.xml.
        /// </summary>
        private Settings AppSettings;
        /// <summary>
        /// True between a successful StartPlayback and the next StopPlayback; it decides what the
        /// Play button does.
        /// </summary>
        private bool isPlaying;

        /// <summary>
        /// Order matters here. Settings are loaded before the XAML so the stored values can be
        /// applied to its elements. The GUI is built before the processor is initialized, and the
        /// preset list is filled only after that.
        /// </summary>
        public MainWindow()
        {
            AppSettings = new Settings("Brabevex Systems", "DraneLia\\Preset Editor");
            AppSettings.Load("settings.xml");
            this.InitializeComponent();
            // ApplicationWindow is a named XAML element, so this call must follow
            // InitializeComponent.
            AppSettings.GetWindowParameters(ApplicationWindow);
            // Restores the last audio file and sound card; either may be empty on first run.
            AppSettings.GetApplicationParameters(out AudioFile,out SoundCard);
            txtFilename.Text = AudioFile;
            // No preset has been loaded yet, so the sections start from whatever a freshly
            // constructed Preset holds.
            InitializeGUI();
            // cbOnMeterData updates WPF controls directly, so the processor is given this window's
            // dispatcher to reach the UI thread.
            audioProcessor.Init(this.Dispatcher); 
            RefreshPresetList();
            // Called with no event data only to set the preset buttons' enabled state. With
            // nothing selected they all start disabled.
            lstPresets_SelectionChanged(null, null);
        }

        /// <summary>
        /// The HWND exists only from this point on, which is why the frame styles are changed here
        /// rather than in the constructor. The minimize and maximize boxes are removed because
        /// Windows shows the context-help button only when neither box is present. A message hook
        /// then turns that button into an About box.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            uint value = GetWindowLong(hwnd, GWL_STYLE);
            value &= ~WS_MINIMIZEBOX;
            value &= ~WS_MAXIMIZEBOX;
            SetWindowLong(hwnd, GWL_STYLE, value);
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_CONTEXTHELP);
            // Frame style changes take effect only after SetWindowPos with SWP_FRAMECHANGED forces
            // the non-client area to be recalculated and redrawn.
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
            System.Windows.Interop.HwndSource source = (System.Windows.Interop.HwndSource)PresentationSource.FromVisual(this);
            // Routes every window message through HelpHook before WPF handles it.
            source.AddHook(new System.Windows.Interop.HwndSourceHook(HelpHook));
        }

        /// <summary>
        /// Intercepts the title-bar help command. The low four bits of a system command's wParam
        /// are used by the system, so they are masked off before comparing: a wParam of 0xF182
        /// becomes 0xF180 and matches. Setting handled stops the default help-mode cursor from
        /// appearing. All other messages pass through untouched with a zero result.
        /// </summary>
        private IntPtr HelpHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if ((msg == WM_SYSCOMMAND) && (((int)wParam & 0xFFF0) == SC_CONTEXTHELP))
            {
                // The About dialog is given the processor and shown modally, so the main window
                // waits until it closes.
                About FormAbout = new About(audioProcessor);
                FormAbout.ShowDialog();
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Runs once the window is shown. The meter geometry is passed to the processor before
        /// subscribing to level reports. SetMeters subtracts each AGC reading from
        /// otherMeterHeight, so readings are expected in the same pixel units.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            audioProcessor.SetPresetLevelSize(MeterSection.ioMeterHeight, MeterSection.ioMeterdB, MeterSection.otherMeterHeight, MeterSection.otherMeterdB);
            audioProcessor.OnPresetMeterData += new OnPresetMeterDataCallback(cbOnMeterData);
            // An empty or whitespace-only sound card name means none has been chosen, so the
            // options dialog opens at start-up.
            if (SoundCard.Trim() == "")
           	btnOptions_Click(null, null);
        }

        /// <summary>
        /// Settings are saved first, so they are kept even if stopping the processor fails. A
        /// running playback is stopped and given 500 ms before Destroy releases the processor.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            AppSettings.SetWindowParameters(ApplicationWindow);
            AppSettings.SetApplicationParameters(AudioFile,SoundCard);
            AppSettings.Save("settings.xml");
            if (isPlaying)
            {
                audioProcessor.ProcessStop();
                System.Threading.Thread.Sleep(500);
            }
            audioProcessor.Destroy();
        }
        
        /// <summary>
        /// Replaces the list contents with the processor's current preset names. The add, rename
        /// and copy handlers read ItemsSource back as a string array to pass existing names to
        /// PresetOptions.
        /// </summary>
        private void RefreshPresetList()
        {
            lstPresets.ItemsSource = audioProcessor.EnumCalraraPresets();
	}

        /// <summary>
        /// Puts the UI back into the idle state. It is called from the Play button, Back, the
        /// options dialog, and the meter callback when the processor reports that playback ended.
        /// </summary>
        private void StopPlayback()
        {
            // The processor is told to stop first; the button, flag and re-enabled file controls
            // follow.
            audioProcessor.ProcessStop();
            btnPlay.Content = "Play";
            isPlaying = false;
            btnSelectFile.IsEnabled = true;
            fileProgress.IsEnabled = true;
        }

        /// <summary>
        /// Starts processing over the range selected on fileProgress. Its Maximum is the file's
        /// duration, so LowerValue and UpperValue are positions in the same units. If the start
        /// fails, the processor's last error is shown and the UI stays idle.
        /// </summary>
        private void StartPlayback()
        {
            if (!audioProcessor.ProcessStart(AudioFile, fileProgress.LowerValue, fileProgress.UpperValue, presetName, SoundCard))
            {
                MessageBox.Show("Cannot play the selected file: " + audioProcessor.LastError());
                return;
            }
            btnPlay.Content = "Stop";
            // The name is cleared once processing has started with it, so a later start passes an
            // empty name unless a preset is loaded again.
            presetName = "";
            // StartPlayback is reached only while isPlaying is false, so this flips it to true.
            isPlaying = !isPlaying;
            // The file and range are locked while playing, so they cannot drift away from the
            // values handed to ProcessStart.
            btnSelectFile.IsEnabled = false;
            fileProgress.IsEnabled = false;
        }

        /// <summary>
        /// Toggles playback. With no file chosen, the file dialog opens first. Play is abandoned if
        /// the dialog is cancelled or the file cannot be read, because UpdateFileDuration then
        /// empties AudioFile again.
        /// </summary>
        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            if (!isPlaying)
            {
                if (AudioFile == "")
                {
                    btnSelectFile_Click(sender, e);
                    if (AudioFile == "")
                        return;
                }
                StartPlayback();
            }
            else
                StopPlayback();
        }

        /// <summary>
        /// Builds the parts of the canvas that live for the whole session: the diagram, the first
        /// set of section pages, the meters and the bypass caption. The bypass switch itself
        /// belongs to InitializeSections, because it is rebuilt with each preset.
        /// </summary>
        public void InitializeGUI()
        {
            isEditingStream = true;
            nSection = 0;
            // The diagram starts with button 0 selected, matching nSection 0, so the Input page
            // shows first.
            diag = new SectionDiagram(nSection, new SectionDiagram.SectionChangeDelegate(OnSectionChange));
            canvas1.Children.Add(diag);
            InitializeSections();
            // The meters sit at canvas position (376, 50) and are never rebuilt, so level updates
            // keep working across preset loads.
            meters = new MeterSection(376, 50);
            canvas1.Children.Add(meters);

            // These coordinates must match the bypass switch placed in InitializeSections.
            // labelOffset of -16 puts the caption at y 404, just above the switch at y 420.
            double bypassX = 605.0;
            double bypassY = 420.0;
            TextBlock label = new TextBlock();
            label.Text = "Bypass";
            label.FontFamily = new FontFamily("Trebuchet MS");
            label.FontSize = SectionDefaults.labelTextSize;
            label.Foreground = new SolidColorBrush(Colors.White);
            label.SetValue(Canvas.LeftProperty, bypassX);
            label.SetValue(Canvas.TopProperty, bypassY + SectionDefaults.labelOffset);
            canvas1.Children.Add(label);
        }

        /// <summary>
        /// Rebuilds every section page from presetValues and shows the page selected in nSection.
        /// Each page gets a base index: 10 input, 20 wide band, 30 bass, 50 low, 60 mid, 70 high,
        /// 80 mix, 90 limiter, 100 output. Each control adds 0, 1 or 2, which gives the indices the
        /// value-change handlers switch on. X-Over has no controls, so 40 is unused.
        /// </summary>
        private void InitializeSections()
        {
            // sections is still null on the first call from InitializeGUI; later calls remove the
            // page currently on screen before it is replaced.
            if (sections != null && sections[nSection] != null)
                canvas1.Children.Remove(sections[nSection]);

            // On the first call presetName is still unset, so the title shows an empty name.
            editTitle.Text = string.Format("Editing preset '{0}'", presetName);

            // Each prefix is joined to fixed suffixes to form Preset field names: "input" plus
            // "gainl" gives "inputgainl". These are the same fields that btnSave_Click writes, so
            // a prefix change breaks loading.
            inParam = new GainParam("input");
            wbParam = new AgcParam("wb");
            bassParam = new BassParam("bass");
            loParam = new AgcParam("lo");
            midParam = new AgcParam("mid");
            hiParam = new AgcParam("hi");
            mixParam = new MixParam("mix");
            limitParam = new LimitParam("final");
            outParam = new OutputParam("output");

            // Input faders report as 10 and 11, which OnValueChangedDouble maps to inParam.gainL
            // and gainR.
            input = new InputSection(10, inParam, new ValueChangedDelegate.ValueChangedDouble(OnValueChangedDouble));
            wbagc = new AgcSection("Wide Band AGC", 20, wbParam,
                new ValueChangedDelegate.ValueChangedDouble(OnValueChangedDouble),
                new ValueChangedDelegate.ValueChangedBool(OnValueChangedBool),
                new ValueChangedDelegate.ValueChangedUint(OnValueChangedUint));
            bass = new BassSection(30, bassParam, new ValueChangedDelegate.ValueChangedDouble(OnValueChangedDouble));
            xover = new XoverSection();
            loagc = new AgcSection("Low AGC", 50, loParam,
                new ValueChangedDelegate.ValueChangedDouble(OnValueChangedDouble),
                new ValueChangedDelegate.ValueChangedBool(OnValueChangedBool),
                new ValueChangedDelegate.ValueChangedUint(OnValueChangedUint));
            midagc = new AgcSection("Middle AGC", 60, midParam,
                new ValueChangedDelegate.ValueChangedDouble(OnValueChangedDouble),
                new ValueChangedDelegate.ValueChangedBool(OnValueChangedBool),
                new ValueChangedDelegate.ValueChangedUint(OnValueChangedUint));
            hiagc = new AgcSection("High AGC", 70, hiParam,
                new ValueChangedDelegate.ValueChangedDouble(OnValueChangedDouble),
                new ValueChangedDelegate.ValueChangedBool(OnValueChangedBool),
                new ValueChangedDelegate.ValueChangedUint(OnValueChangedUint));
            mix = new MixSection(80, mixParam, new ValueChangedDelegate.ValueChangedDouble(OnValueChangedDouble));
            limit = new LimitSection(90, limitParam, new ValueChangedDelegate.ValueChangedDouble(OnValueChangedDouble));
            output = new OutputSection(100, outParam,
                new ValueChangedDelegate.ValueChangedDouble(OnValueChangedDouble),
                new ValueChangedDelegate.ValueChangedUint(OnValueChangedUint));

            // The order must match the diagram's button numbers, because a button's number is used
            // directly as an index into this array.
            sections = new Section[10];
            sections[0] = input;
            sections[1] = wbagc;
            sections[2] = bass;
            sections[3] = xover;
            sections[4] = loagc;
            sections[5] = midagc;
            sections[6] = hiagc;
            sections[7] = mix;
            sections[8] = limit;
            sections[9] = output;
            // Only the selected page is added; OnSectionChange swaps pages later.
            canvas1.Children.Add(sections[nSection]);

            // The old switch is null only on the first call. Removing it first avoids leaving two
            // stacked switches on the canvas.
            if (bypass != null)
                canvas1.Children.Remove(bypass);
            double bypassX = 605.0;
            double bypassY = 420.0;
            // The new switch starts off. Index 1 is forwarded to the processor by
            // OnValueChangedBool but is not stored in any parameter object.
            bypass = new OnOffSwitch((int)bypassX, (int)bypassY, false, 1);
            bypass.ValueChanged = new ValueChangedDelegate.ValueChangedBool(OnValueChangedBool);
            canvas1.Children.Add(bypass);
        }

        /// <summary>
        /// Handles each level report from the processor. While playing, progress is the fraction of
        /// bytes done scaled to the duration. With 500000 of 2000000 bytes done and a Maximum of
        /// 180, the bar shows 45. A zero byte total shows 0 instead of dividing by zero.
        /// </summary>
        private void cbOnMeterData(PresetLevels pm)
        {
            // Once playback has stopped, the levels are zeroed and the bar is shown full before
            // the meters are drawn. Maximum stays the file's duration, the scale of the play range.
            if (!pm.isPlaying)
            {
                StopPlayback();
                pm.inL = 0;
                pm.inR = 0;
                pm.outL = 0;
                pm.outR = 0;
                fileProgress.Value = fileProgress.Maximum;
            }
            else
            {
                // While playing, the bytes processed of the file are shown as seconds of it.
                fileProgress.Value = pm.bytesTotal > 0 ? pm.bytesProcessed * fileProgress.Maximum / pm.bytesTotal : 0.0;
            }
            // The meters always get this report, including the zeroed one sent when playback ends.
            meters.SetMeters(pm);
        }

        /// <summary>
        /// Called by the diagram with the new and old page numbers. Clicking the page already shown
        /// removes and re-adds the same element, which leaves the canvas unchanged. nSection is
        /// updated so the next rebuild shows this page.
        /// </summary>
        private void OnSectionChange(uint nNewSection, uint nOldSection)
        {
            canvas1.Children.Remove(sections[nOldSection]);
            canvas1.Children.Add(sections[nNewSection]);
            nSection = nNewSection;
        }

        /// <summary>
        /// Handles every fader. The index must fit in a byte because the processor takes byte
        /// identifiers. The value is sent to the processor before the local copy is updated. An
        /// unknown index therefore still reaches the processor before the exception. For example,
        /// the wide-band drive fader reports index 20 and ends up in wbParam.gain.
        /// </summary>
        private void OnValueChangedDouble(uint nIndex, double dVal)
        {
            if (!bPresetChanged)
                bPresetChanged = true;
            // The explicit check keeps the byte cast below from silently wrapping: 256 would
            // become 0.
            if (nIndex > 255)
                throw new Exception("OnValueChangedDouble: Index out of range!");
            if (isEditingStream)
                audioProcessor.SetPresetParamDouble((byte)nIndex, dVal);

            switch (nIndex)
            {
                case 10:
                    inParam.gainL = dVal;
                    break;
                case 11:
                    inParam.gainR = dVal;
                    break;
                case 20:
                    wbParam.gain = dVal;
                    break;
                case 30:
                    bassParam.phatBass = dVal;
                    break;
                case 31:
                    bassParam.deepBass = dVal;
                    break;
                case 50:
                    loParam.gain = dVal;
                    break;
                case 60:
                    midParam.gain = dVal;
                    break;
                case 70:
                    hiParam.gain = dVal;
                    break;
                case 80:
                    mixParam.low = dVal;
                    break;
                case 81:
                    mixParam.middle = dVal;
                    break;
                case 82:
                    mixParam.high = dVal;
                    break;
                case 90:
                    limitParam.limit = dVal;
                    break;
                case 100:
                    outParam.gainL = dVal;
                    break;
                case 101:
                    outParam.gainR = dVal;
                    break;
                default:
                    throw new Exception(string.Format("OnChangedDouble: Index of {0} was not recognized!", nIndex));
            }
        }

        /// <summary>
        /// Handles on/off switches. Indices 21, 51, 61 and 71 are the gate switches of the four AGC
        /// pages. Index 1, the bypass switch, is only forwarded to the processor, so its state is
        /// not part of what btnSave_Click writes.
        /// </summary>
        private void OnValueChangedBool(uint nIndex, bool bVal)
        {
            if (!bPresetChanged)
                bPresetChanged = true;
            if (nIndex > 255)
                throw new Exception("OnValueChangedDouble: Index out of range!");
            if (isEditingStream)
                audioProcessor.SetPresetParamBool((byte)nIndex, bVal);

            switch (nIndex)
            {
                // Bypass has no local parameter field, so it needs no assignment but must not fall
                // through to the exception.
                case 1:
                    break;
                case 21:
                    wbParam.gate = bVal;
                    break;
                case 51:
                    loParam.gate = bVal;
                    break;
                case 61:
                    midParam.gate = bVal;
                    break;
                case 71:
                    hiParam.gate = bVal;
                    break;
                default:
                    throw new Exception(string.Format("OnChangedBool: Index of {0} was not recognized!", nIndex));
            }
        }

        /// <summary>
        /// Handles the three-state release switches (22, 52, 62 and 72, values 0 to 2) and the
        /// output filter selector (102, values 0 to 7). Both index and value are checked before
        /// they are cast to bytes for the processor.
        /// </summary>
        private void OnValueChangedUint(uint nIndex, uint nVal)
        {
            if (!bPresetChanged)
                bPresetChanged = true;
            if (nIndex > 255)
                throw new Exception("OnValueChangedDouble: Index out of range!");
            // A value above 255 would be truncated by the byte cast, so it is rejected instead.
            if (nVal > 255)
                throw new Exception("OnValueChangedUint: Value out of range!");
            if (isEditingStream)
                audioProcessor.SetPresetParamByte((byte)nIndex, (byte)nVal);

            switch (nIndex)
            {
                case 22:
                    wbParam.release = nVal;
                    break;
                case 52:
                    loParam.release = nVal;
                    break;
                case 62:
                    midParam.release = nVal;
                    break;
                case 72:
                    hiParam.release = nVal;
                    break;
                case 102:
                    outParam.filter = nVal;
                    break;
                default:
                    throw new Exception(string.Format("OnChangedUint: Index of {0} was not recognized!", nIndex));
            }
        }

        /// <summary>
        /// Lets the user choose an audio file; a cancelled dialog changes nothing. The setting is
        /// stored first and the duration read second. If the file cannot be read,
        /// UpdateFileDuration empties AudioFile, and the text box then shows that empty name.
        /// </summary>
        private void btnSelectFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Music (*.wav, *.mp2, *.mp3)|*.wav;*.mp2;*.mp3|All files (*.*)|*.*";
            dlg.CheckFileExists = true;
            if (dlg.ShowDialog() == true)
            {
                AudioFile = dlg.FileName;
                // true resets the play range to cover the whole new file.
                UpdateFileDuration(true);
                txtFilename.Text = AudioFile;
            }
        }

        /// <summary>
        /// Writes the edited values into presetValues and saves them under the preset selected in
        /// the list. That may differ from presetName if the selection changed after loading. On
        /// success, Back is pressed programmatically, which also stops playback through
        /// btnBack_Click.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (lstPresets.SelectedIndex == -1)
                return;

            // Each Preset field gets the parameter value with the matching name, the reverse of
            // the reads done by the parameter constructors.
            presetValues.inputgainl = inParam.gainL;
            presetValues.inputgainr = inParam.gainR;
            presetValues.wbgate = wbParam.gate;
            presetValues.wbdrive = wbParam.gain;
            presetValues.wbrelease = wbParam.release;
            presetValues.bassdeep = bassParam.deepBass;
            presetValues.bassphat = bassParam.phatBass;
            presetValues.lodrive = loParam.gain;
            presetValues.logate = loParam.gate;
            presetValues.lorelease = loParam.release;
            presetValues.middrive = midParam.gain;
            presetValues.midgate = midParam.gate;
            presetValues.midrelease = midParam.release;
            presetValues.hidrive = hiParam.gain;
            presetValues.higate = hiParam.gate;
            presetValues.hirelease = hiParam.release;
            presetValues.mixhigh = mixParam.high;
            presetValues.mixmiddle = mixParam.middle;
            presetValues.mixlow = mixParam.low;
            presetValues.finallimit = limitParam.limit;
            presetValues.outputfilter = outParam.filter;
            presetValues.outputgainl = outParam.gainL;
            presetValues.outputgainr = outParam.gainR;

            // presetValues is passed by reference, so the processor works on the shared static
            // copy.
            if (!audioProcessor.SaveCalraraPreset(lstPresets.SelectedItem as string, ref presetValues))
            {
                MessageBox.Show("Cannot save the selected preset!");
                return;
            }

            // An automation peer's Invoke raises btnBack's Click as a real click would, so every
            // handler attached to that button runs.
            ButtonAutomationPeer peer = new ButtonAutomationPeer(btnBack);
            IInvokeProvider invokeProvider = peer.GetPattern(PatternInterface.Invoke) as IInvokeProvider;
            invokeProvider.Invoke();
        }

        /// <summary>
        /// Edit, copy, rename and delete all act on the selected preset, so they are enabled only
        /// while something is selected. Add does not depend on the selection.
        /// </summary>
        private void lstPresets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnPresetCopy.IsEnabled = lstPresets.SelectedIndex != -1;
            btnPresetEdit.IsEnabled = lstPresets.SelectedIndex != -1;
            btnPresetRename.IsEnabled = lstPresets.SelectedIndex != -1;
            btnPresetDelete.IsEnabled = lstPresets.SelectedIndex != -1;
        }

        /// <summary>
        /// Opens the selected preset for editing. Its values are loaded into presetValues and the
        /// section pages are rebuilt from them. If no duration is known yet, it is read once, and
        /// then the edit pane is opened. The edit button reuses this handler with null event data,
        /// which is never read.
        /// </summary>
        private void lstPresets_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lstPresets.SelectedIndex == -1)
                return;

            presetName = lstPresets.SelectedItem as string;
            // out replaces the shared static Preset; every later GetField read sees these values.
            audioProcessor.LoadCalraraPreset(presetName, out presetValues);

            // Parameter objects are filled from the loaded preset. InitializeSections then builds
            // new ones from presetValues, so both paths must use the same field names.
            inParam.gainL = presetValues.inputgainl;
            inParam.gainR = presetValues.inputgainr;
            wbParam.gate = presetValues.wbgate;
            wbParam.gain = presetValues.wbdrive;
            wbParam.release = presetValues.wbrelease;
            bassParam.deepBass = presetValues.bassdeep;
            bassParam.phatBass = presetValues.bassphat;
            loParam.gain = presetValues.lodrive;
            loParam.gate = presetValues.logate;
            loParam.release = presetValues.lorelease;
            midParam.gain = presetValues.middrive;
            midParam.gate = presetValues.midgate;
            midParam.release = presetValues.midrelease;
            hiParam.gain = presetValues.hidrive;
            hiParam.gate = presetValues.higate;
            hiParam.release = presetValues.hirelease;
            mixParam.high = presetValues.mixhigh;
            mixParam.middle = presetValues.mixmiddle;
            mixParam.low = presetValues.mixlow;
            limitParam.limit = presetValues.finallimit;
            outParam.filter = presetValues.outputfilter;
            outParam.gainL = presetValues.outputgainl;
            outParam.gainR = presetValues.outputgainr;

            // Rebuilding the pages is what makes the loaded values appear, because each control
            // takes its starting value at construction.
            InitializeSections();

            // A Maximum of 0 means no duration has been read yet, for example a file restored from
            // settings at start-up. The duration is read without resetting the lower bound, and
            // the upper bound is moved to the end. For a 180-second file, the range becomes 0 to
            // 180.
            if (fileProgress.Maximum == 0.0)
            {
                UpdateFileDuration(false);
                fileProgress.UpperValue = fileProgress.Maximum;
            }

            // The edit pane is opened by invoking btnEditPaneOpen, so that button's own click
            // handling does the work.
            ButtonAutomationPeer peer = new ButtonAutomationPeer(btnEditPaneOpen);
            IInvokeProvider invokeProvider = peer.GetPattern(PatternInterface.Invoke) as IInvokeProvider;
            invokeProvider.Invoke();
        }

        /// <summary>
        /// Sets fileProgress.Maximum to the file's duration. If the duration is not positive, the
        /// file is treated as unreadable: the name and the whole range are cleared. With Reset the
        /// range becomes 0 to the returned duration. After a failed read that duration is the
        /// non-positive value just returned.
        /// </summary>
        private void UpdateFileDuration(bool Reset)
        {
            // An empty or null path means no file is chosen, so the slider is left exactly as it
            // is.
            if (string.IsNullOrEmpty(AudioFile))
                return;

            double duration = audioProcessor.GetFileDuration(AudioFile);
            if (duration > 0.0)
                fileProgress.Maximum = duration;
            else
            {
                MessageBox.Show("Cannot read the selected audio file!");
                AudioFile = "";
                txtFilename.Text = "";
                fileProgress.Maximum = 0.0;
                fileProgress.LowerValue = 0.0;
                fileProgress.UpperValue = 0.0;
            }
            if (Reset)
            {
                fileProgress.LowerValue = 0.0;
                fileProgress.UpperValue = duration;
            }
        }

        /// <summary>
        /// Leaving the edit pane also stops any playback started from it.
        /// </summary>
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            if (isPlaying)
                StopPlayback();
        }

        /// <summary>
        /// Creates a new, empty-named preset. The dialog gets the existing names as a string array
        /// and null as the starting name. The list is refreshed only when creation succeeds.
        /// </summary>
        private void btnPresetAdd_Click(object sender, RoutedEventArgs e)
        {
            PresetOptions dlg = new PresetOptions("Add new preset", "Name of the preset", null, lstPresets.ItemsSource as string[]);
            if (dlg.ShowDialog() == true)
            {
                if (!audioProcessor.CreateCalraraPreset(dlg.Value))
                {
                    MessageBox.Show("Cannot add a new preset!");
                    return;
                }
                RefreshPresetList();
            }
        }

        /// <summary>
        /// The processor is asked to rename only when the name actually changed. The list is
        /// refreshed in every case once the dialog is accepted, even after a failed rename.
        /// </summary>
        private void btnPresetRename_Click(object sender, RoutedEventArgs e)
        {
            if (lstPresets.SelectedIndex == -1)
                return;

            PresetOptions dlg = new PresetOptions("Rename preset", "Name of the preset", lstPresets.SelectedItem as string, lstPresets.ItemsSource as string[]);
            if (dlg.ShowDialog() == true)
            {
                if ((lstPresets.SelectedItem as string) != dlg.Value &&
                    !audioProcessor.RenameCalraraPreset(lstPresets.SelectedItem as string, dlg.Value))
                    MessageBox.Show("Cannot rename the selected preset!");
                RefreshPresetList();
            }
        }

        /// <summary>
        /// Duplicates the selected preset under the name entered in the dialog. The dialog starts
        /// empty and gets the existing names.
        /// </summary>
        private void btnPresetCopy_Click(object sender, RoutedEventArgs e)
        {
            if (lstPresets.SelectedIndex == -1)
                return;

            PresetOptions dlg = new PresetOptions("Duplicate preset", "Name of the preset", null, lstPresets.ItemsSource as string[]);
            if (dlg.ShowDialog() == true)
            {
                if (!audioProcessor.CopyCalraraPreset(lstPresets.SelectedItem as string, dlg.Value))
                {
                    MessageBox.Show("Cannot copy the selected preset!");
                    return;
                }
                RefreshPresetList();
            }
        }

        /// <summary>
        /// Deletes the selected preset after a Yes/No confirmation. The list is refreshed only
        /// after a successful delete.
        /// </summary>
        private void btnPresetDelete_Click(object sender, RoutedEventArgs e)
        {
            if (lstPresets.SelectedIndex == -1)
                return;

            if (MessageBox.Show(string.Format("Delete preset '{0}'?", lstPresets.SelectedItem as string), "Delete?",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                if (!audioProcessor.DeleteCalraraPreset(lstPresets.SelectedItem as string))
                {
                    MessageBox.Show("Cannot delete the selected preset!");
                    return;
                }
                RefreshPresetList();
            }
        }

        /// <summary>
        /// Same as double-clicking the selected entry; lstPresets_MouseDoubleClick returns at once
        /// if nothing is selected.
        /// </summary>
        private void btnPresetEdit_Click(object sender, RoutedEventArgs e)
        {
            lstPresets_MouseDoubleClick(sender, null);
        }

        /// <summary>
        /// Picks an output device from the processor's device list. On OK, any playback is stopped
        /// before the device changes. The new choice is saved to settings.xml at once rather than
        /// only on close.
        /// </summary>
        private void btnOptions_Click(object sender, RoutedEventArgs e)
        {
            SoundCardOptions dlg = new SoundCardOptions(SoundCard, audioProcessor.EnumAudioDevices());
            if (dlg.ShowDialog() == true)
            {
                if (isPlaying)
                    StopPlayback();
                SoundCard = dlg.Value;
                AppSettings.SetApplicationParameters(AudioFile, SoundCard);
                AppSettings.Save("settings.xml");
            }
        }

        /// <summary>
        /// Opens the product page through the shell. Any exception from starting the process is
        /// swallowed, so a failure leaves the window unaffected.
        /// </summary>
        private void btnHyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(ProductHomePageLink);
            }
            catch
            {
            }
        }

        #region Implementation
        /// <summary>
        /// Gets a value from the <see cref="presetValues"/> fields.
        /// </summary>
        /// <param name="elemid">The name of the field to be retrieved.</param>
        /// <returns>The value of the requested field, or null if not found.</returns>
        public static object GetField(string elemid)
        {
            // Looks up a public field of presetValues by exact, case-sensitive name. An unknown
            // name yields null, which the typed getters turn into their default. A found field's
            // value comes back boxed.
            Type t = presetValues.GetType();
            System.Reflection.FieldInfo f = t.GetField(elemid);
            if (f == null)
                return null;
            else
                return f.GetValue(presetValues);
        }

        /// <summary>
        /// Gets a parameter from the <see cref="presetValues"/> fields as a <see cref="String"/>.
        /// </summary>
        /// <param name="elemid">The name of the field to be retrieved.</param>
        /// <returns>The element associated with keyname as a <see cref="String"/>, or null if not found.</returns>
        public static string GetString(string elemid)
        {
            // A missing field gives null. A field that is not a string makes the cast throw
            // InvalidCastException.
            return (string)MainWindow.GetField(elemid);
        }

        /// <summary>
        /// Gets a parameter from the <see cref="presetValues"/> fields as a <see cref="double"/>.
        /// </summary>
        /// <param name="elemid">The key of the element to be retrieved.</param>
        /// <param name="dDefault">Default value.</param>
        /// <returns>value or <see cref="dDefault"/>.</returns>
        public static double GetDouble(string elemid, double dDefault)
        {
            // Unboxing needs the field to be exactly a double; an int or float field would throw
            // rather than convert. A missing field returns dDefault.
            object o = MainWindow.GetField(elemid);
            if (o != null)
                return (double)(o);
            return dDefault;
        }

        /// <summary>
        /// Gets a parameter from the <see cref="presetValues"/> fields as a <see cref="uint"/>.
        /// </summary>
        /// <param name="elemid">The key of the element to be retrieved.</param>
        /// <param name="nDefault">Default value.</param>
        /// <returns>Value or <see cref="nDefault"/>.</returns>
        public static uint GetUint(string elemid, uint nDefault)
        {
            // Unboxing needs an exact uint field. A missing field returns nDefault, which the
            // release and filter parameters set to 0.
            object o = MainWindow.GetField(elemid);
            if (o != null)
                return (uint)(o);
            return nDefault;
        }

        /// <summary>
        /// Gets a parameter from the <see cref="presetValues"/> fields as a <see cref="bool"/>.
        /// </summary>
        /// <param name="elemid">The key of the element to be retrieved.</param>
        /// <param name="bDefault">Default value.</param>
        /// <returns>Value or <see cref="bDefault"/>.</returns>
        public static bool GetBool(string elemid, bool bDefault)
        {
            // Unboxing needs an exact bool field. A missing field returns bDefault.
            object o = MainWindow.GetField(elemid);
            if (o != null)
                return (bool)(o);
            return bDefault;
        }

        static System.Collections.Hashtable parameters = new System.Collections.Hashtable();
        /// <summary>
        /// The single Preset shared by the whole window. The preset load fills it, btnSave_Click
        /// writes it, and every parameter constructor reads it through GetField. Before any load it
        /// holds a fresh Preset's values.
        /// </summary>
        static Preset presetValues = new Preset();
        #endregion


        /// <summary>
        /// Layout and styling shared by all section pages and the LCD readouts of Fader and
        /// MultiSelect. Each page is a 540 by 250 canvas at (24, 230) with its title at (10, 10).
        /// </summary>
        public class SectionDefaults
        {
            public const int X = 24;
            public const int Y = 230;
            public const int width = 540;
            public const int height = 250;
            
            public const int titleTextSize = 18;
            public const int titleX = 10;
            public const int titleY = 10;
            
            public const int controlX = 80;
            public const int controlY = 60;
            public const int labelX = 80;
            public const int labelTextSize = 12;
            public const int labelOffset = -16;
            
            /// <summary>
            /// WPF font reference: the family named after the # is looked up in the Fonts folder
            /// next to the application.
            /// </summary>
            public const string lcdFontFamily = "./Fonts/#Crystal";
            public const int lcdFontSize = 20;
            public const int lcdTopPadding = 7;
            public static System.Windows.Media.Color lcdFontColor = System.Windows.Media.Color.FromArgb(255, 47, 255, 13);
            
            public static System.Windows.Media.Color backgroundColor = System.Windows.Media.Colors.Transparent;
        }

        /// <summary>
        /// Base page for the editor. It sizes and places itself from SectionDefaults and adds the
        /// title text. Derived pages add their controls after this constructor runs, so those
        /// controls draw above the title.
        /// </summary>
        public class Section : Canvas
        {
            public Section(string titleText)
            {
                Width = SectionDefaults.width;
                Height = SectionDefaults.height;
                // A transparent brush, unlike a null background, keeps the empty parts of the page
                // hit-testable.
                Background = new System.Windows.Media.SolidColorBrush(SectionDefaults.backgroundColor);
                SetValue(Canvas.LeftProperty, (double)(SectionDefaults.X));
                SetValue(Canvas.TopProperty, (double)(SectionDefaults.Y));

// Title box
                TextBlock label = new TextBlock();
                label.Text = titleText;
                label.FontFamily = new FontFamily("Trebuchet MS");
                label.FontSize = SectionDefaults.titleTextSize;
                label.Foreground = new SolidColorBrush(Colors.White);
                label.SetValue(Canvas.LeftProperty, (double)(SectionDefaults.titleX));
                label.SetValue(Canvas.TopProperty, (double)(SectionDefaults.titleY));
                Children.Add(label);
            }
        }
        /// <summary>
        /// Provides a generic event handler for signaling value changes.
        /// </summary>
        public class ValueChangedDelegate
        {
            /// <summary>
            /// Every control callback carries the parameter index it was built with, plus the new
            /// value; MainWindow's handlers switch on that index.
            /// </summary>
            public delegate void ValueChangedUint(uint nValueIndex, uint nValue);
            public delegate void ValueChangedDouble(uint nValueIndex, double dValue);
            public delegate void ValueChangedBool(uint nValueIndex, bool bValue);
        }

        /// <summary>
        /// A simple image button capable of changing a section of the editor.
        /// </summary>
        public class SectionDiagramButton : Canvas
        {
            /// <summary>
            /// One block of the section diagram. It shows no image at rest, a highlight image when
            /// hovered or selected, and a pressed image while the mouse button is down.
            /// </summary>
            Image img;
            ImageSource imgFocus;
            ImageSource imgDown;
            bool m_bSelected;
            public delegate void ImageClickedHandler(SectionDiagramButton btn, uint ctx);
            /// <summary>
            /// Called on mouse-up with this button and its number; SectionDiagram uses it to swap
            /// the selection.
            /// </summary>
            ImageClickedHandler m_ev;
            uint m_ctx;

            public SectionDiagramButton(double x, double y, ImageClickedHandler ev, uint ctx, bool bSelected)
            {
                Width = 44;
                Height = 28;
                // A transparent brush makes the whole 44 by 28 area respond to the mouse even
                // where no image is drawn.
                Background = new SolidColorBrush(Colors.Transparent);
                SetValue(Canvas.LeftProperty, x);
                SetValue(Canvas.TopProperty, y);
                m_ev = ev;
                m_ctx = ctx;
                img = new Image();
                m_bSelected = bSelected;
                // Image names come from the button number plus one, in two digits: button 0 loads
                // "block01s.png" and "block01d.png".
                imgFocus = Loaders.LoadImageSource(string.Format("block{0:d2}s.png", m_ctx + 1));
                imgDown = Loaders.LoadImageSource(string.Format("block{0:d2}d.png", m_ctx + 1));
                img.SetValue(Image.SourceProperty, (m_bSelected) ? imgFocus : null);
                Cursor = System.Windows.Input.Cursors.Hand;
                this.MouseLeftButtonDown += new MouseButtonEventHandler(img_MouseLeftButtonDown);
                this.MouseLeftButtonUp += new MouseButtonEventHandler(img_MouseLeftButtonUp);
                this.MouseLeave += new MouseEventHandler(img_MouseLeave);
                this.MouseEnter += new MouseEventHandler(img_MouseEnter);
                Children.Add(img);
            }

            /// <summary>
            /// Changes only the selection mark. A call that repeats the current state returns
            /// early, so it neither redraws nor triggers anything.
            /// </summary>
            public void Select(bool bSelected)
            {
                if (m_bSelected == bSelected)
                    return;
                m_bSelected = bSelected;
                img.SetValue(Image.SourceProperty, (m_bSelected) ? imgFocus : null);
            }

            void img_MouseEnter(object sender, MouseEventArgs e)
            {
                img.SetValue(Image.SourceProperty, imgFocus);
            }

            /// <summary>
            /// On leaving, the resting image returns: highlight when selected, nothing otherwise.
            /// This also clears a pressed image if the mouse left while the button was down.
            /// </summary>
            void img_MouseLeave(object sender, MouseEventArgs e)
            {
                if (m_bSelected)
                    img.SetValue(Image.SourceProperty, imgFocus);
                else
                    img.SetValue(Image.SourceProperty, null);
            }

            /// <summary>
            /// Marks this button selected before reporting the click. SectionDiagram.OnClick's
            /// later Select(true) on it is then a no-op.
            /// </summary>
            void img_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                img.SetValue(Image.SourceProperty, imgFocus);
                m_bSelected = true;
                m_ev(this, m_ctx);
            }

            void img_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                img.SetValue(Image.SourceProperty, imgDown);
            }
        }

        /// <summary>
        /// An on/off lamp made of one Image. It is not itself a UI element, so the owner must add
        /// GetImage() to its own children. Position is set as Canvas attached properties, so the
        /// owner must be a Canvas.
        /// </summary>
        public class LED
        {
            Image led;
            ImageSource srcLedOff;
            ImageSource srcLedOn;
            bool bOn;

            public LED(int x, int y, bool bOn)
            {
                led = new Image();
                srcLedOff = Loaders.LoadImageSource("led_small_off.png");
                srcLedOn = Loaders.LoadImageSource("led_small_on.png");
                this.bOn = bOn;
                led.Source = (bOn) ? srcLedOn : srcLedOff;
                led.SetValue(Canvas.LeftProperty, (double) x);
                led.SetValue(Canvas.TopProperty, (double) y);
            }

            /// <summary>
            /// Swaps the image only when the state really changes.
            /// </summary>
            public void SetState(bool bOn)
            {
                if (this.bOn != bOn)
                {
                    this.bOn = bOn;
                    led.Source = (bOn) ? srcLedOn : srcLedOff;
                }
            }

            public bool GetState()
            {
                return bOn;
            }

            public Image GetImage()
            {
                return led;
            }
        }

        /// <summary>
        /// A horizontal slider whose value maps linearly to pixels, with 0 at zeroX. Suppose the
        /// widest readout text measures 60 px on an input fader 400 px wide with a range of -20 to
        /// 10. The readout then starts at 320 and the track runs from 12 to 300, 289 px wide. That
        /// gives 30 / 288 ≈ 0.104 dB per pixel, and zeroX = 12 + 192 = 204.
        /// </summary>
        public class Fader : Canvas
        {
            Image knob;
            TextBlock indic;
            bool bTracking;
            uint nIndex;

            double dVal;
            double dMinVal;
            double dMaxVal;

            const int knobXOffsetToCenter = 4;
            const int knobTopPadding = 6;
            const int bkgRadius = 3;
            const int ctrlHeight = 30;
            const int edgeX = 12;
            const int trackX1 = 12;
            const int trackHeight = 3;
            const int trackRadius = 2;
            const int indicPadding = 8;
            double dValDeltaPerPixel;
            int zeroX;
            int trackX2;

            /// <summary>
            /// Assigned by the owning page after construction; until then changes are not reported.
            /// </summary>
            public ValueChangedDelegate.ValueChangedDouble ValueChanged;

            public double Value
            {
                get { return dVal; }
            }

            public Fader(int x, int y, uint width, double dVal, double dMinVal, 
                double dMaxVal, double dMarkDistance, uint nIndex )
            {
                this.nIndex = nIndex;
                this.dVal = dVal;
                this.dMinVal = dMinVal;
                this.dMaxVal = dMaxVal;

                indic = new System.Windows.Controls.TextBlock();
                indic.FontFamily = Loaders.LoadFontFamily(SectionDefaults.lcdFontFamily);
                indic.FontSize = SectionDefaults.lcdFontSize;
                indic.TextAlignment = TextAlignment.Right;
                indic.Foreground = new SolidColorBrush(SectionDefaults.lcdFontColor);

                // determine the size of the box surrounding the X-label
                System.Collections.Generic.ICollection<Typeface> tf = indic.FontFamily.GetTypefaces();
                // The first typeface of the family is used to measure text width, so the readout
                // box fits that face.
                System.Collections.IEnumerator ise = tf.GetEnumerator();
                ise.MoveNext();
                Typeface f = ise.Current as Typeface;
                // The box is sized to the widest of the minimum, maximum and starting values. All
                // three are formatted with two decimals, so shorter one-decimal readouts always
                // fit.
                double w = new FormattedText(string.Format("{0:f2} dB",dMinVal),
                    new System.Globalization.CultureInfo("en-us"),
                    System.Windows.FlowDirection.LeftToRight,
                    f, indic.FontSize, System.Windows.Media.Brushes.Transparent).Width;
                double w1 = new FormattedText(string.Format("{0:f2} dB", dMaxVal),
                    new System.Globalization.CultureInfo("en-us"),
                    System.Windows.FlowDirection.LeftToRight,
                    f, indic.FontSize, System.Windows.Media.Brushes.Transparent).Width;
                if (w < w1)
                    w = w1;

                // determine the size the box surrounding the label and the X label
                w1 = new FormattedText(string.Format("{0:f2} dB", dVal),
                    new System.Globalization.CultureInfo("en-us"),
                    System.Windows.FlowDirection.LeftToRight,
                    f, indic.FontSize, System.Windows.Media.Brushes.Transparent).Width;
                if (w < w1)
                    w = w1;

                // The readout sits at the right edge. The track ends edgeX plus indicPadding
                // before it, so a wider readout gives a shorter track and a coarser value step.
                double indicX = width - (w + edgeX + indicPadding);
                indic.Width = w;
                indic.SetValue(Canvas.LeftProperty, indicX);
                indic.SetValue(Canvas.TopProperty, (double)knobTopPadding + 1);                
                trackX2 = (int) indicX - edgeX - indicPadding;

                // create the box surround the X-label
                Rectangle lcdBkg = new Rectangle();
                lcdBkg.Width = w + 16;
                lcdBkg.Height = 24;
                lcdBkg.RadiusX = bkgRadius;
                lcdBkg.RadiusY = bkgRadius;
                lcdBkg.Fill = new SolidColorBrush(Colors.Black);
                lcdBkg.Stroke = new SolidColorBrush(Colors.Black);
                lcdBkg.SetValue(Canvas.LeftProperty, (double)trackX2 + edgeX);
                lcdBkg.SetValue(Canvas.TopProperty, (double)knobTopPadding - 3);

                Rectangle rect = new Rectangle();
                rect.Width = width;
                rect.Height = ctrlHeight;
                rect.Fill = new SolidColorBrush(Colors.Gray);
                rect.Stroke = new SolidColorBrush(Colors.Black);
                rect.RadiusX = bkgRadius;
                rect.RadiusY = bkgRadius;
                rect.SetValue(Canvas.LeftProperty, 0.0);
                rect.SetValue(Canvas.TopProperty, 0.0);

                Rectangle track = new Rectangle();
                track.Width = trackX2 - trackX1 + 1;
                track.Height = trackHeight;
                track.Fill = new SolidColorBrush(Colors.Black);
                track.RadiusX = trackRadius;
                track.RadiusY = trackRadius;
                track.SetValue(Canvas.LeftProperty, (double)trackX1);
                // Centres the track in the 30 px control: 15 - 1.5 = 13.5, truncated to 13, plus
                // 0.5 puts the edge on a half pixel.
                double trackTop = (int)(ctrlHeight / 2.0 - trackHeight / 2.0) + 0.5;
                track.SetValue(Canvas.TopProperty, trackTop);

                // Value per pixel over the track width minus one, so the first and last pixels map
                // exactly to the minimum and maximum.
                dValDeltaPerPixel = (dMaxVal - dMinVal) / (track.Width - 1);
                // Pixel of value 0, measured from the left end by the size of the minimum. For
                // ranges starting at 0, such as 0 to 2, it is the left end itself.
                zeroX = trackX1 + (int) (System.Math.Abs(dMinVal) / System.Math.Abs(dValDeltaPerPixel));

                knob = new Image();
                knob.Source = Loaders.LoadImageSource("slider_knob.png");
                knob.SetValue(Canvas.LeftProperty, (double)trackX1);
                knob.SetValue(Canvas.TopProperty, (double)knobTopPadding);

                Width = width;
                Height = ctrlHeight;

                Children.Add(rect);
                Children.Add(track);

                // Mark spacing in pixels, truncated. In the example above, a 5 dB spacing becomes
                // 48 px.
                int markDistance = System.Math.Abs((int) (dMarkDistance / dValDeltaPerPixel));

                // The zero line is drawn in two white halves, above and below the track, so the
                // track stays visible through it.
                Line l = new Line();
                l.X1 = zeroX + 1;
                l.X2 = zeroX + 1;
                l.Y1 = 3;
                l.Y2 = (int)trackTop - 2;
                l.Stroke = new SolidColorBrush(Colors.White);
                Children.Add(l);

                l = new Line();
                l.X1 = zeroX + 1;
                l.X2 = zeroX + 1;
                l.Y1 = (int)trackTop + 6;
                l.Y2 = ctrlHeight - 3;
                l.Stroke = new SolidColorBrush(Colors.White);
                Children.Add(l);

                // decending marks
                int markX = zeroX - markDistance;
                // Marks go outward from zero and stop once they come within 3 px of a track end.
                // On the limiter, -3 to 3 with a 3 dB spacing, the first mark lands on a track
                // end, so only the zero line is drawn.
                while (markX > (trackX1 + 3))
                {
                    l = new Line();
                    l.X1 = markX;
                    l.X2 = markX;
                    l.Y1 = 4;
                    l.Y2 = (int)trackTop - 3;
                    l.Stroke = new SolidColorBrush(Color.FromArgb(0xff, 0xee, 0xee, 0xee));
                    Children.Add(l);

                    l = new Line();
                    l.X1 = markX;
                    l.X2 = markX;
                    l.Y1 = (int)trackTop + 6 + 1;
                    l.Y2 = ctrlHeight - 4;
                    l.Stroke = new SolidColorBrush(Color.FromArgb(0xff, 0xee, 0xee, 0xee));
                    Children.Add(l);

                    markX -= markDistance;
                }
                // ascending marks
                markX = zeroX + markDistance;
                while (markX < trackX2 - 3)
                {
                    l = new Line();
                    l.X1 = markX;
                    l.X2 = markX;
                    l.Y1 = 4;
                    l.Y2 = (int)trackTop - 3;
                    l.Stroke = new SolidColorBrush(Color.FromArgb(0xff, 0xee, 0xee, 0xee));
                    Children.Add(l);

                    l = new Line();
                    l.X1 = markX;
                    l.X2 = markX;
                    l.Y1 = (int)trackTop + 6 + 1;
                    l.Y2 = ctrlHeight - 4;
                    l.Stroke = new SolidColorBrush(Color.FromArgb(0xff, 0xee, 0xee, 0xee));
                    Children.Add(l);

                    markX += markDistance;
                }

                // The knob is added before the readout box and text, so the readout draws above
                // the knob where they overlap.
                Children.Add(knob);
                Children.Add(lcdBkg);


               Children.Add(indic);

                this.MouseLeftButtonDown += new MouseButtonEventHandler(Fader_MouseLeftButtonDown);
                this.MouseLeftButtonUp += new MouseButtonEventHandler(Fader_MouseLeftButtonUp);
                this.MouseMove += new MouseEventHandler(Fader_MouseMove);

                SetValue(Canvas.LeftProperty, (double)x);
                SetValue(Canvas.TopProperty, (double)y);

                // The starting value is converted to a pixel and back. It therefore snaps to the
                // pixel grid: with 0.104 dB per pixel, 1.03 becomes pixel offset 9 and value
                // 0.9375. No change is reported, because ValueChanged is still unassigned here.
                SetKnobPos(zeroX + this.dVal / dValDeltaPerPixel);                
            }

            /// <summary>
            /// Moves the knob to an x position and derives the value from it. Positions outside the
            /// track clamp to the exact minimum or maximum. Inside, x is truncated to a whole
            /// pixel, so values move in steps of dValDeltaPerPixel. ValueChanged fires only when
            /// the value actually differs. The readout is refreshed with one decimal every time.
            /// </summary>
            private void SetKnobPos(double X)
            {
                double oldVal = dVal;

                if (X < trackX1)
                {
                    X = trackX1;
                    dVal = dMinVal;
                }
                else if (X > trackX2)
                {
                    X = trackX2;
                    dVal = dMaxVal;
                }
                else
                {
                    int xpos = (int) X - zeroX;
                    dVal = xpos * dValDeltaPerPixel;

                    if (dVal < dMinVal)
                        dVal = dMinVal;
                    else if (dVal > dMaxVal)
                        dVal = dMaxVal;
                }

                if (dVal != oldVal)
                {
                    if (ValueChanged != null)
                        ValueChanged(nIndex, dVal);
                }

                indic.Text = string.Format("{0:f1} dB", dVal);
                
                // The knob image is shifted left by 4 px so its centre, not its left edge, sits on
                // x.
                double knobX = X - knobXOffsetToCenter;
                knob.SetValue(Canvas.LeftProperty, knobX);
            }

            private void Fader_MouseMove(object sender, MouseEventArgs e)
            {
                if (bTracking)
                {
                    Point mousepos = e.GetPosition(this);
                    SetKnobPos(mousepos.X);
                }
            }

            private void Fader_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                ReleaseMouseCapture();
                bTracking = false;
            }

            /// <summary>
            /// Capturing the mouse keeps MouseMove events arriving while dragging past the fader's
            /// edges; the button-up handler releases it.
            /// </summary>
            private void Fader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                CaptureMouse();
                bTracking = true;
                Point mousepos = e.GetPosition(this);
                SetKnobPos(mousepos.X);
            }
        }

        /// <summary>
        /// Multi-select control. Choses from the given options.
        /// </summary>
        /// <remarks>This control was designed for enumerating the output filter options.</remarks>
        public class MultiSelect : Canvas    
        {
            /// <summary>
            /// Selector that steps through a fixed list of labels with left and right arrow images,
            /// reporting the chosen position. It does not wrap: the ends simply stop.
            /// </summary>
            Image btnLeft;
            Image btnRight;
            TextBlock indic;
            string[] options;
            uint nOption;

            const int panelX = 5;
            const int panelY = 2;
            const int radius = 3;
            const int edgeX = 12;
            const int indicPadding = 8;
            const int indicBkgPadY = 3;
            const int indicTopPadding = 6;
            const int buttonXoffset = 8;
            const int buttonTopPadding = 0;
            const int leftBtnWidth = 20;
            const int rightBtnWidth = 27;
            const int ctrlHeight = 30;

            int leftBtnX;
            int rightBtnX;
            bool rightBtnDown;
            bool leftBtnDown;
            /// <summary>
            /// The parameter index reported with each change; the output page passes 102.
            /// </summary>
            uint ctx;

            public ValueChangedDelegate.ValueChangedUint ValueChanged;

            public MultiSelect(int x, int y, string[] options, uint nOption, uint ctx)
            {
                this.nOption = nOption;
                this.ctx = ctx;

                // create the LCD control
                indic = new System.Windows.Controls.TextBlock();
                indic.FontFamily = Loaders.LoadFontFamily(SectionDefaults.lcdFontFamily);
                indic.FontSize = SectionDefaults.lcdFontSize;
                indic.TextAlignment = TextAlignment.Right;
                indic.Foreground = new SolidColorBrush(SectionDefaults.lcdFontColor);

                // determine the size of the box surrounding the X-label
                System.Collections.Generic.ICollection<Typeface> tf = indic.FontFamily.GetTypefaces();
                System.Collections.IEnumerator ise = tf.GetEnumerator();
                ise.MoveNext();
                Typeface f = ise.Current as Typeface;
                // The labels are copied, so later changes to the caller's array do not affect the
                // control.
                this.options = new string[options.Length];
                double width = 0.0;
                // The readout width is the widest label, measured with the first typeface of the
                // LCD font.
                for (uint i = 0; i < options.Length; i++)
                {
                    this.options[i] = options[i];
                    double w1 = new FormattedText(options[i],
                        new System.Globalization.CultureInfo("en-us"),
                        System.Windows.FlowDirection.LeftToRight,
                        f, indic.FontSize, System.Windows.Media.Brushes.Transparent).Width;
                    if (width < w1)
                        width = w1;
                }
                // The starting position must be a valid index into options; a larger value throws
                // IndexOutOfRangeException during construction.
                indic.Text = options[nOption];
                indic.Width = width;

                // create the box surround the X-label
                Rectangle lcdBkg = new Rectangle();
                lcdBkg.Width = width + 16;
                lcdBkg.Height = 24;
                lcdBkg.RadiusX = radius;
                lcdBkg.RadiusY = radius;
                lcdBkg.Fill = new SolidColorBrush(Colors.Black);
                lcdBkg.Stroke = new SolidColorBrush(Colors.Black);
                lcdBkg.SetValue(Canvas.LeftProperty, (double)edgeX);
                lcdBkg.SetValue(Canvas.TopProperty, 3.0);


                indic.SetValue(Canvas.LeftProperty, (double)edgeX + indicPadding);
                indic.SetValue(Canvas.TopProperty, (double)indicTopPadding + 1);
                
                // The arrows sit just right of the readout box, the right arrow directly after the
                // 20 px left arrow.
                leftBtnX = edgeX + (int) lcdBkg.Width + indicPadding;
                rightBtnX = leftBtnX + leftBtnWidth;

                // Add buttons
                btnLeft = new Image();
                btnLeft.Source = Loaders.LoadImageSource("multiselect_btn_left.png");
                btnLeft.SetValue(Canvas.LeftProperty, (double) leftBtnX);
                btnLeft.SetValue(Canvas.TopProperty, 0.0);
                btnLeft.MouseLeftButtonDown += new MouseButtonEventHandler(btnLeft_MouseLeftButtonDown);
                btnLeft.MouseLeftButtonUp += new MouseButtonEventHandler(btnLeft_MouseLeftButtonUp);
                btnLeft.MouseLeave += new MouseEventHandler(btnLeft_MouseLeave);

                btnRight = new Image();
                btnRight.Source = Loaders.LoadImageSource("multiselect_btn_right.png");
                btnRight.SetValue(Canvas.LeftProperty, (double) rightBtnX);
                btnRight.SetValue(Canvas.TopProperty, 0.0);
                btnRight.MouseLeftButtonDown += new MouseButtonEventHandler(btnRight_MouseLeftButtonDown);
                btnRight.MouseLeftButtonUp += new MouseButtonEventHandler(btnRight_MouseLeftButtonUp);
                btnRight.MouseLeave += new MouseEventHandler(btnRight_MouseLeave);

                Width = edgeX + lcdBkg.Width + indicPadding + leftBtnWidth + rightBtnWidth;
                Height = ctrlHeight;
                SetValue(Canvas.LeftProperty, (double)x);
                SetValue(Canvas.TopProperty, (double)y);

                Rectangle rect = new Rectangle();
                rect.Width = Width;
                rect.Height = ctrlHeight;
                rect.RadiusX = radius;
                rect.RadiusY = radius;
                rect.Fill = new SolidColorBrush(Colors.Gray);
                rect.Stroke = new SolidColorBrush(Colors.Black);
                Children.Add(rect);

                Children.Add(lcdBkg);
                Children.Add(indic);
                Children.Add(btnLeft);
                Children.Add(btnRight);
            }

            /// <summary>
            /// Leaving an arrow cancels a pending press and puts the image back, so a later release
            /// there does nothing.
            /// </summary>
            void btnRight_MouseLeave(object sender, MouseEventArgs e)
            {
                rightBtnDown = false;
                btnRight.SetValue(Canvas.LeftProperty, (double)(rightBtnX));
                btnRight.SetValue(Canvas.TopProperty, 0.0);
            }

            void btnLeft_MouseLeave(object sender, MouseEventArgs e)
            {
                leftBtnDown = false;
                btnLeft.SetValue(Canvas.LeftProperty, (double) (leftBtnX));
                btnLeft.SetValue(Canvas.TopProperty, 0.0);
            }

            /// <summary>
            /// A step happens only when the press began on this arrow and the position is not
            /// already last. Pressing at the last position never sets rightBtnDown, so nothing
            /// changes.
            /// </summary>
            void btnRight_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                if (rightBtnDown && nOption < options.Length - 1)
                {
                    ++nOption;
                    indic.Text = options[nOption];
                    rightBtnDown = false;
                    btnRight.SetValue(Canvas.LeftProperty, (double)(rightBtnX));
                    btnRight.SetValue(Canvas.TopProperty, 0.0);

                    if (ValueChanged != null)
                        ValueChanged(ctx, nOption);
                }
            }

            /// <summary>
            /// The image shifts one pixel right and down to look pressed; the release handler
            /// restores it.
            /// </summary>
            void btnRight_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                if (nOption < options.Length - 1)
                {
                    rightBtnDown = true;
                    btnRight.SetValue(Canvas.LeftProperty, (double)(rightBtnX + 1));
                    btnRight.SetValue(Canvas.TopProperty, 1.0);
                }
            }

            /// <summary>
            /// Mirror of the right arrow: steps down only after a press on this arrow and while
            /// above the first position.
            /// </summary>
            void btnLeft_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                if (leftBtnDown && nOption > 0)
                {
                    --nOption;
                    indic.Text = options[nOption];
                    leftBtnDown = false;
                    btnLeft.SetValue(Canvas.LeftProperty, (double)(leftBtnX));
                    btnLeft.SetValue(Canvas.TopProperty, 0.0);

                    if (ValueChanged != null)
                        ValueChanged(ctx, nOption);
                }
            }

            void btnLeft_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                if (nOption > 0)
                {
                    leftBtnDown = true;
                    btnLeft.SetValue(Canvas.LeftProperty, (double)(leftBtnX + 1));
                    btnLeft.SetValue(Canvas.TopProperty, 1.0);
                }
            }
        }

        /// <summary>
        /// Fake ON/OFF switch that sets a bool value.
        /// </summary>
        public class OnOffSwitch : Canvas   
        {
            /// <summary>
            /// Two-position switch drawn from images. The knob image sits at x 13 when off and 23
            /// when on, with an LED at (49, 15) following the state.
            /// </summary>
            const int width = 77;
            const int height = 42;
            const int radius = 3;
            const int cutoutX = 13;
            const int cutoutY = 15;
            const int knobX1 = 13;
            const int knobX2 = 23;
            const int offX = 14;
            const int offY = 5;
            const int onX = 34;
            const int ledX = 49;
            const int ledY = 15;

            Image knob;
            uint nIndex;
            LED led1;
            bool bOn;

            public ValueChangedDelegate.ValueChangedBool ValueChanged;

            /// <summary>
            /// The constructor takes the starting state and the parameter index to report. The
            /// index is 1 for bypass and base + 1 for the AGC gates.
            /// </summary>
            public OnOffSwitch(int x, int y, bool bOn, uint nIndex)
            {
                led1 = new LED(ledX, ledY, bOn);
                SetValue(Canvas.LeftProperty, (double)x);
                SetValue(Canvas.TopProperty, (double)y);
                this.bOn = bOn;
                this.nIndex = nIndex;
                Width = width;
                Height = height;
                Background = new SolidColorBrush(Colors.Transparent);

                Rectangle bkg = new Rectangle();
                bkg.Width = width;
                bkg.Height = height;
                bkg.RadiusX = radius;
                bkg.RadiusY = radius;
                bkg.Fill = new SolidColorBrush(Colors.Gray);
                bkg.Stroke = new SolidColorBrush(Colors.Black);

                Image img = new Image();
                img.Source = Loaders.LoadImageSource("on_off_switch_cutout.png");
                img.SetValue(Canvas.LeftProperty, (double)cutoutX);
                img.SetValue(Canvas.TopProperty, (double)cutoutY);
                knob = new Image();
                knob.Source = Loaders.LoadImageSource("on_off_switch_knob.png");
                knob.SetValue(Canvas.LeftProperty, (this.bOn) ? (double)knobX2 : (double)knobX1);
                knob.SetValue(Canvas.TopProperty, (double)cutoutY);

                TextBlock offTB = new TextBlock();
                offTB.Text = "OFF";
                offTB.FontFamily = new FontFamily("Trebuchet MS");
                offTB.FontSize = 8;
                offTB.Foreground = new SolidColorBrush(Colors.White);
                offTB.SetValue(Canvas.LeftProperty, (double)(offX));
                offTB.SetValue(Canvas.TopProperty, (double)offY);

                TextBlock onTb = new TextBlock();
                onTb.Text = "ON";
                onTb.FontFamily = new FontFamily("Trebuchet MS");
                onTb.FontSize = 8;
                onTb.Foreground = new SolidColorBrush(Colors.White);
                onTb.SetValue(Canvas.LeftProperty, (double)(onX));
                onTb.SetValue(Canvas.TopProperty, (double)offY);

                // A transparent rectangle over the whole switch, added last so it sits on top and
                // receives every click.
                Rectangle btn = new Rectangle();
                btn.Width = width;
                btn.Height = height;
                btn.RadiusX = radius;
                btn.RadiusY = radius;
                btn.Fill = new SolidColorBrush(Colors.Transparent);
                btn.Stroke = new SolidColorBrush(Colors.Transparent);
                btn.MouseLeftButtonDown += new MouseButtonEventHandler(knob_MouseLeftButtonDown);

                Children.Add(bkg);
                Children.Add(img);
                Children.Add(offTB);
                Children.Add(onTb);
                Children.Add(knob);
                Children.Add(led1.GetImage());
                Children.Add(btn);
            }

            /// <summary>
            /// Each press toggles the state, moves the knob, sets the LED and reports the new
            /// state; there is no separate on or off action.
            /// </summary>
            void knob_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                bOn = !bOn;
                knob.SetValue(Canvas.LeftProperty, (bOn) ? (double)knobX2 : (double)knobX1);
                led1.SetState(bOn);
                if (ValueChanged != null)
                    ValueChanged(nIndex, bOn);
            }
        }

        /// <summary>
        /// Switch capable of choosing AGC release time.
        /// </summary>
        public class ReleaseSwitch : Canvas        
        {
            /// <summary>
            /// Three-position release selector: 0 slow, 1 medium, 2 fast. Each click advances one
            /// step and wraps from 2 back to 0.
            /// </summary>
            public ValueChangedDelegate.ValueChangedUint ValueChanged;
            const int width = 120;
            const int height = 66;
            const int radius = 3;
            const int ledX = 48;
            const int led1Y = 7;
            const int led2Y = 25;
            const int led3Y = 43;
            const int textX = 70;
            const int text1Y = 12;
            const int text2Y = 30;
            const int text3Y = 48;
            const int textSize = 10;
            uint nValue;
            uint nIndex;
            Image knob;
            ImageSource[] knobState;
            LED[] led;

            /// <summary>
            /// Values above 2 throw at construction, so a preset with a larger release value fails
            /// when its AGC page is built.
            /// </summary>
            public ReleaseSwitch(int x, int y, uint nValue, uint nIndex)
            {
                if (nValue > 2)
                    throw new Exception("nValue is out of range");

                SetValue(Canvas.LeftProperty, (double)x);
                SetValue(Canvas.TopProperty, (double)y);

                this.nValue = nValue;
                this.nIndex = nIndex;

                knob = new Image();
                knob.MouseLeftButtonDown += new MouseButtonEventHandler(knob_MouseLeftButtonDown);

                // Knob images are indexed by the value itself, so their order must stay slow,
                // medium, fast.
                knobState = new ImageSource[3];
                knobState[0] = Loaders.LoadImageSource("drive_knob_slow.png");
                knobState[1] = Loaders.LoadImageSource("drive_knob_med.png");
                knobState[2] = Loaders.LoadImageSource("drive_knob_fast.png");
                knob.Source = knobState[nValue];
                knob.SetValue(Canvas.LeftProperty, (double)0);
                knob.SetValue(Canvas.TopProperty, (double)0);

                Image lines = new Image();
                lines.Source = Loaders.LoadImageSource("drive_lines.png");
                lines.SetValue(Canvas.LeftProperty, (double)(0));
                lines.SetValue(Canvas.TopProperty, (double)(0));
                // The scale lines image is clickable too, so clicking anywhere on the knob artwork
                // advances the setting.
                lines.MouseLeftButtonDown += new MouseButtonEventHandler(knob_MouseLeftButtonDown);

                led = new LED[3];
                led[0] = new LED(ledX, led1Y, false);
                led[1] = new LED(ledX, led2Y, false);
                led[2] = new LED(ledX, led3Y, false);
                led[nValue].SetState(true);
                
                TextBlock slow = new TextBlock();
                slow.Text = "Slow";
                slow.FontFamily = new FontFamily("Trebuchet MS");
                slow.FontSize = textSize;
                slow.Foreground = new SolidColorBrush(Colors.White);
                slow.SetValue(Canvas.LeftProperty, (double)textX);
                slow.SetValue(Canvas.TopProperty, (double)text1Y);

                TextBlock med = new TextBlock();
                med.Text = "Medium";
                med.FontFamily = new FontFamily("Trebuchet MS");
                med.FontSize = textSize;
                med.Foreground = new SolidColorBrush(Colors.White);
                med.SetValue(Canvas.LeftProperty, (double)textX);
                med.SetValue(Canvas.TopProperty, (double)text2Y);

                TextBlock fast = new TextBlock();
                fast.Text = "Fast";
                fast.FontFamily = new FontFamily("Trebuchet MS");
                fast.FontSize = textSize;
                fast.Foreground = new SolidColorBrush(Colors.White);
                fast.SetValue(Canvas.LeftProperty, (double)textX);
                fast.SetValue(Canvas.TopProperty, (double)text3Y);

                Rectangle bkg = new Rectangle();
                bkg.Width = width;
                bkg.Height = height;
                bkg.RadiusX = radius;
                bkg.RadiusY = radius;
                bkg.Fill = new SolidColorBrush(Colors.Gray);
                bkg.Stroke = new SolidColorBrush(Colors.Black);
                bkg.SetValue(Canvas.LeftProperty, 0.0);
                bkg.SetValue(Canvas.TopProperty, 0.0);
 
                Children.Add(bkg);
                Children.Add(lines);
                Children.Add(led[0].GetImage());
                Children.Add(led[1].GetImage());
                Children.Add(led[2].GetImage());
                Children.Add(slow);
                Children.Add(med);
                Children.Add(fast);
                Children.Add(knob);
            }

            /// <summary>
            /// Turns off the current LED before advancing, so exactly one LED stays lit. Stepping
            /// from 2 wraps to 0.
            /// </summary>
            void knob_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                led[nValue].SetState(false);
                ++nValue;
                if (nValue > 2)
                    nValue = 0;
                knob.Source = knobState[nValue];
                led[nValue].SetState(true);
                if (ValueChanged != null)
                    ValueChanged(nIndex,nValue);

            }
        }
        /// <summary>
        /// Stores the value of the parameters that control input gains.
        /// </summary>
        public class GainParam
        {
            public double gainL;
            public double gainR;

            /// <summary>
            /// Reads prefix + "gainl" and prefix + "gainr" from presetValues, falling back to 0.0.
            /// "input" reads "inputgainl"; "output" reads "outputgainl".
            /// </summary>
            public GainParam(string prefix)
            {
                gainL = GetDouble(prefix + "gainl", 0.0);
                gainR = GetDouble(prefix + "gainr", 0.0);
            }
        }
        /// <summary>
        /// Stores the value of the three parameters that control wideband, low, mid and high
        /// frequency range head section.
        /// </summary>
        public class AgcParam               // wideband, low, mid and high
        {
            public double gain;
            public bool gate;
            public uint release;

            /// <summary>
            /// With prefix "wb" this reads "wbdrive", "wbgate" and "wbrelease". Missing fields give
            /// 0.0, false and 0.
            /// </summary>
            public AgcParam(string prefix)
            {
                gain = GetDouble(prefix + "drive",0.0);
                gate = GetBool(prefix + "gate",false);
                release = GetUint(prefix + "release",0);
            }
        }
        /// <summary>
        /// Stores the value of the bass parameters that control the bass section.
        /// </summary>
        public class BassParam
        {
            public double phatBass;
            public double deepBass;

            /// <summary>
            /// "bass" gives "bassphat" and "bassdeep". Both default to 0.0.
            /// </summary>
            public BassParam(string prefix)
            {
                phatBass = GetDouble(prefix + "phat",0.0);
                deepBass = GetDouble(prefix + "deep",0.0);
            }
        }
        /// <summary>
        /// Stores the value of the three parameters that control the audio mixing section.
        /// </summary>
        public class MixParam
        {
            public double low;
            public double middle;
            public double high;

            /// <summary>
            /// "mix" gives "mixlow", "mixmiddle" and "mixhigh". Each defaults to 0.0.
            /// </summary>
            public MixParam(string prefix)
            {
                low = GetDouble(prefix + "low",0.0);
                middle = GetDouble(prefix + "middle",0.0);
                high = GetDouble(prefix + "high",0.0);
            }
        }

        /// <summary>
        /// Stores the value of the parameter that controls the limiter section
        /// </summary>
        public class LimitParam
        {
            public double limit;

            /// <summary>
            /// The window passes "final", so the field read is "finallimit", with 0.0 as default.
            /// </summary>
            public LimitParam(string prefix)
            {
                limit = GetDouble(prefix + "limit",0.0);
            }
        }
        /// <summary>
        /// Stores the value of the three parameters that control the output.
        /// </summary>
        public class OutputParam:GainParam
        {
            public uint filter;

            /// <summary>
            /// Adds prefix + "filter", read as a uint defaulting to 0, to the two gains read by
            /// GainParam. It must be a valid position in the output page's label list.
            /// </summary>
            public OutputParam(string prefix):base(prefix)
            {
                filter = GetUint(prefix + "filter",0);
            }
        }

        /// <summary>
        /// GUI elements that make-up the input section of the editor.
        /// </summary>
        public class InputSection : Section
        {
            const int width = 540;
            const int height = 250;
            const int titleTextSize = 18;
            const int titleX = 10;
            const int titleY = 10;
            const int faderX = 80;
            const int fader1Y = 60;
            const int fader2Y = 120;
            const int faderWidth = 400;
            const int labelX = 80;
            const int labelTextSize = 12;
            const int labelOffset = -16;
            /// <summary>
            /// Two faders from -20 to 10 with marks every 5. They report nBaseIndex and nBaseIndex
            /// + 1 for left and right.
            /// </summary>
            public InputSection(uint nBaseIndex,GainParam param,ValueChangedDelegate.ValueChangedDouble cb):
                base("Input")
            {
                Fader l = new Fader(faderX, fader1Y, faderWidth, param.gainL, -20, 10, 5.0, nBaseIndex);
                l.ValueChanged = cb;
                Fader r = new Fader(faderX, fader2Y, faderWidth, param.gainR, -20, 10, 5.0, nBaseIndex+1);
                r.ValueChanged = cb;

                TextBlock labelLeft = new TextBlock();
                labelLeft.Text = "Gain Left";
                labelLeft.FontFamily = new FontFamily("Trebuchet MS");
                labelLeft.FontSize = labelTextSize;
                labelLeft.Foreground = new SolidColorBrush(Colors.White);
                labelLeft.SetValue(Canvas.LeftProperty, (double)(labelX));
                labelLeft.SetValue(Canvas.TopProperty, (double)(fader1Y + labelOffset));

                TextBlock labelRight = new TextBlock();
                labelRight.Text = "Gain Right";
                labelRight.FontFamily = new FontFamily("Trebuchet MS");
                labelRight.FontSize = labelTextSize;
                labelRight.Foreground = new SolidColorBrush(Colors.White);
                labelRight.SetValue(Canvas.LeftProperty, (double)(labelX));
                labelRight.SetValue(Canvas.TopProperty, (double)(fader2Y + labelOffset));

// Children
                Children.Add(l);
                Children.Add(r);
                Children.Add(labelLeft);
                Children.Add(labelRight);
            }
        }

        /// <summary>
        /// GUI elements that make-up the Automatic Gain Compressor section.
        /// </summary>
        public class AgcSection : Section       // wideband, low, mid and high
        {
            const int width = 540;
            const int height = 250;
            const int titleTextSize = 18;
            const int titleX = 10;
            const int titleY = 10;
            const int faderX = 80;
            const int fader1Y = 60;
            const int fader2Y = 120;
            const int faderWidth = 360;
            const int column2Offset = 90;
            const int labelX = 80;
            const int labelTextSize = 12;
            const int labelOffset = -16;
            /// <summary>
            /// The drive fader covers -6 to 6 with marks every 3. The gate switch and the release
            /// selector sit on the second row, the release 90 px to the right. They report base,
            /// base + 1 and base + 2 through the double, bool and uint callbacks.
            /// </summary>
            public AgcSection(string titleText, uint nBaseIndex, AgcParam param, ValueChangedDelegate.ValueChangedDouble cbd, 
                ValueChangedDelegate.ValueChangedBool cbb, ValueChangedDelegate.ValueChangedUint cbu) : base(titleText)
            {
                Fader drive = new Fader(faderX, fader1Y, faderWidth, param.gain, -6, 6, 3.0, nBaseIndex);
                drive.ValueChanged = cbd;
                OnOffSwitch gate = new OnOffSwitch(faderX, fader2Y, param.gate, nBaseIndex+1);
                gate.ValueChanged = cbb;
                ReleaseSwitch release = new ReleaseSwitch(faderX+column2Offset, fader2Y, param.release, nBaseIndex+2);
                release.ValueChanged = cbu;
 
                TextBlock driveLabel = new TextBlock();
                driveLabel.Text = "Drive";
                driveLabel.FontFamily = new FontFamily("Trebuchet MS");
                driveLabel.FontSize = labelTextSize;
                driveLabel.Foreground = new SolidColorBrush(Colors.White);
                driveLabel.SetValue(Canvas.LeftProperty, (double)(labelX));
                driveLabel.SetValue(Canvas.TopProperty, (double)(fader1Y + labelOffset));

                TextBlock gateLabel = new TextBlock();
                gateLabel.Text = "Gate";
                gateLabel.FontFamily = new FontFamily("Trebuchet MS");
                gateLabel.FontSize = labelTextSize;
                gateLabel.Foreground = new SolidColorBrush(Colors.White);
                gateLabel.SetValue(Canvas.LeftProperty, (double)(labelX));
                gateLabel.SetValue(Canvas.TopProperty, (double)(fader2Y + labelOffset));

                TextBlock releaseLabel = new TextBlock();
                releaseLabel.Text = "Release";
                releaseLabel.FontFamily = new FontFamily("Trebuchet MS");
                releaseLabel.FontSize = labelTextSize;
                releaseLabel.Foreground = new SolidColorBrush(Colors.White);
                releaseLabel.SetValue(Canvas.LeftProperty, (double)(labelX+column2Offset));
                releaseLabel.SetValue(Canvas.TopProperty, (double)(fader2Y + labelOffset));

                Children.Add(drive);
                Children.Add(driveLabel);
                Children.Add(gate);
                Children.Add(gateLabel);
                Children.Add(release);
                Children.Add(releaseLabel);
            }
        }
        /// <summary>
        /// GUI elements that make-up the "Bass" section.
        /// </summary>
        public class BassSection : Section      // deap bass, phat bass
        {
            const int width = 540;
            const int height = 250;
            const int titleTextSize = 18;
            const int titleX = 10;
            const int titleY = 10;
            const int faderX = 80;
            const int fader1Y = 60;
            const int fader2Y = 120;
            const int faderWidth = 360;
            const int labelX = 80;
            const int labelTextSize = 12;
            const int labelOffset = -16;
            /// <summary>
            /// Phat bass covers 0 to 2, so its zero line sits at the left end of the track. Deep
            /// bass covers -6 to 6. They report base and base + 1.
            /// </summary>
            public BassSection(uint nBaseIndex,BassParam param, ValueChangedDelegate.ValueChangedDouble cb):
                base("Bass")
            {
                Fader phat = new Fader(faderX, fader1Y, faderWidth, param.phatBass, 0, 2, 1.01, nBaseIndex);
                phat.ValueChanged = cb;
                Fader deep = new Fader(faderX, fader2Y, faderWidth, param.deepBass, -6, 6, 3.0, nBaseIndex + 1);
                deep.ValueChanged = cb;

                TextBlock labelPhat = new TextBlock();
                labelPhat.Text = "Phat Bass";
                labelPhat.FontFamily = new FontFamily("Trebuchet MS");
                labelPhat.FontSize = labelTextSize;
                labelPhat.Foreground = new SolidColorBrush(Colors.White);
                labelPhat.SetValue(Canvas.LeftProperty, (double)(labelX));
                labelPhat.SetValue(Canvas.TopProperty, (double)(fader1Y + labelOffset));

                TextBlock labelDeep = new TextBlock();
                labelDeep.Text = "Deep Bass";
                labelDeep.FontFamily = new FontFamily("Trebuchet MS");
                labelDeep.FontSize = labelTextSize;
                labelDeep.Foreground = new SolidColorBrush(Colors.White);
                labelDeep.SetValue(Canvas.LeftProperty, (double)(labelX));
                labelDeep.SetValue(Canvas.TopProperty, (double)(fader2Y + labelOffset));

                Children.Add(phat);
                Children.Add(deep);
                Children.Add(labelPhat);
                Children.Add(labelDeep);
            }
        }
        /// <summary>
        /// GUI elements that make-up the "X-Over" section.
        /// </summary>
        public class XoverSection : Section     // (none)
        {
            const int width = 540;
            const int height = 250;
            const int titleTextSize = 18;
            const int titleX = 10;
            const int titleY = 10;
            const int faderX = 80;
            const int fader1Y = 60;
            const int fader2Y = 120;
            const int faderWidth = 360;
            const int labelX = 80;
            const int labelTextSize = 12;
            const int labelOffset = -16;
            /// <summary>
            /// A page with no controls, so it needs no base index or callbacks.
            /// </summary>
            public XoverSection() : base("X-Over")
            {
                TextBlock noParams = new TextBlock();
                noParams.Text = "(this section contains no adjustable parameters)";
                noParams.FontFamily = new FontFamily("Trebuchet MS");
                noParams.FontSize = labelTextSize;
                noParams.Foreground = new SolidColorBrush(Colors.White);
                noParams.SetValue(Canvas.LeftProperty, (double)(labelX));
                noParams.SetValue(Canvas.TopProperty, (double)(fader1Y + labelOffset));

                Children.Add(noParams);
            }
        }

        /// <summary>
        /// GUI elements that make-up the "Mix" section.
        /// </summary>
        public class MixSection : Section       // low mid high
        {
            const int width = 540;
            const int height = 250;
            const int titleTextSize = 18;
            const int titleX = 10;
            const int titleY = 10;
            const int faderX = 80;
            const int fader1Y = 60;
            const int fader2Y = 120;
            const int fader3Y = 180;
            const int faderWidth = 360;
            const int labelX = 80;
            const int labelTextSize = 12;
            const int labelOffset = -16;
            /// <summary>
            /// Three faders for the low, middle and high mix, each -6 to 6, reporting base, base +
            /// 1 and base + 2.
            /// </summary>
            public MixSection(uint nBaseIndex,MixParam param, ValueChangedDelegate.ValueChangedDouble cb) : 
                base("Mix")
            {
                Fader low = new Fader(faderX, fader1Y, faderWidth, param.low, -6, 6, 3.0, nBaseIndex);
                low.ValueChanged = cb;
                Fader middle = new Fader(faderX, fader2Y, faderWidth, param.middle, -6, 6, 3.0, nBaseIndex + 1);
                middle.ValueChanged = cb;
                Fader high = new Fader(faderX, fader3Y, faderWidth, param.high, -6, 6, 3.0, nBaseIndex + 2);
                high.ValueChanged = cb;

                TextBlock labelLow = new TextBlock();
                labelLow.Text = "Low";
                labelLow.FontFamily = new FontFamily("Trebuchet MS");
                labelLow.FontSize = labelTextSize;
                labelLow.Foreground = new SolidColorBrush(Colors.White);
                labelLow.SetValue(Canvas.LeftProperty, (double)(labelX));
                labelLow.SetValue(Canvas.TopProperty, (double)(fader1Y + labelOffset));

                TextBlock labelMiddle = new TextBlock();
                labelMiddle.Text = "Middle";
                labelMiddle.FontFamily = new FontFamily("Trebuchet MS");
                labelMiddle.FontSize = labelTextSize;
                labelMiddle.Foreground = new SolidColorBrush(Colors.White);
                labelMiddle.SetValue(Canvas.LeftProperty, (double)(labelX));
                labelMiddle.SetValue(Canvas.TopProperty, (double)(fader2Y + labelOffset));

                TextBlock labelHigh = new TextBlock();
                labelHigh.Text = "High";
                labelHigh.FontFamily = new FontFamily("Trebuchet MS");
                labelHigh.FontSize = labelTextSize;
                labelHigh.Foreground = new SolidColorBrush(Colors.White);
                labelHigh.SetValue(Canvas.LeftProperty, (double)(labelX));
                labelHigh.SetValue(Canvas.TopProperty, (double)(fader3Y + labelOffset));

                Children.Add(low);
                Children.Add(middle);
                Children.Add(high);
                Children.Add(labelLow);
                Children.Add(labelMiddle);
                Children.Add(labelHigh);
            }
        }
        /// <summary>
        /// GUI elements that make-up the "Limiter" section.
        /// </summary>
        public class LimitSection : Section     // limit
        {
            const int width = 540;
            const int height = 250;
            const int titleTextSize = 18;
            const int titleX = 10;
            const int titleY = 10;
            const int faderX = 80;
            const int fader1Y = 60;
            const int fader2Y = 120;
            const int faderWidth = 360;
            const int labelX = 80;
            const int labelTextSize = 12;
            const int labelOffset = -16;
            /// <summary>
            /// One fader from -3 to 3 reporting nBaseIndex.
            /// </summary>
            public LimitSection(uint nBaseIndex,LimitParam param, ValueChangedDelegate.ValueChangedDouble cb) :
                base("Final Limiter")
            {
                Fader fl = new Fader(faderX, fader1Y, faderWidth, param.limit, -3,3, 3.0, nBaseIndex);
                fl.ValueChanged = cb;

                TextBlock label = new TextBlock();
                label.Text = "Limiter";
                label.FontFamily = new FontFamily("Trebuchet MS");
                label.FontSize = labelTextSize;
                label.Foreground = new SolidColorBrush(Colors.White);
                label.SetValue(Canvas.LeftProperty, (double)(labelX));
                label.SetValue(Canvas.TopProperty, (double)(fader1Y + labelOffset));

                Children.Add(fl);
                Children.Add(label);
            }
        }

        /// <summary>
        /// GUI elements that make-up the "Output" section.
        /// </summary>
        public class OutputSection : Section    // output gain
        {
            const int width = 540;
            const int height = 250;
            const int titleTextSize = 18;
            const int titleX = 10;
            const int titleY = 10;
            const int faderX = 80;
            const int fader1Y = 60;
            const int fader2Y = 120;
            const int fader3Y = 180;
            const int faderWidth = 380;
            const int labelX = 80;
            const int labelTextSize = 12;
            const int labelOffset = -16;
            /// <summary>
            /// Left and right output gains from -20 to 6, plus the filter selector. The selector
            /// reports base + 2 through the uint callback.
            /// </summary>
            public OutputSection(uint nBaseIndex, OutputParam param, 
                ValueChangedDelegate.ValueChangedDouble cbd,
                ValueChangedDelegate.ValueChangedUint cbu ) : base("Output")
            {
                Fader l = new Fader(faderX, fader1Y, faderWidth, param.gainL, -20, 6, 5.0, nBaseIndex);
                l.ValueChanged = cbd;
                Fader r = new Fader(faderX, fader2Y, faderWidth, param.gainR, -20, 6, 5.0, nBaseIndex + 1);
                r.ValueChanged = cbd;

                TextBlock labelLeft = new TextBlock();
                labelLeft.Text = "Gain Left";
                labelLeft.FontFamily = new FontFamily("Trebuchet MS");
                labelLeft.FontSize = labelTextSize;
                labelLeft.Foreground = new SolidColorBrush(Colors.White);
                labelLeft.SetValue(Canvas.LeftProperty, (double)(labelX));
                labelLeft.SetValue(Canvas.TopProperty, (double)(fader1Y + labelOffset));

                TextBlock labelRight = new TextBlock();
                labelRight.Text = "Gain Right";
                labelRight.FontFamily = new FontFamily("Trebuchet MS");
                labelRight.FontSize = labelTextSize;
                labelRight.Foreground = new SolidColorBrush(Colors.White);
                labelRight.SetValue(Canvas.LeftProperty, (double)(labelX));
                labelRight.SetValue(Canvas.TopProperty, (double)(fader2Y + labelOffset));

                // The filter value stored in the preset is a position in this list, 0 to 7.
                // Reordering or inserting labels changes what every saved preset means.
                string[] labels = { "NONE", "20 kHz", "15 kHz", "12 kHz", "10 kHz", "8 kHz", "6 kHz", "4 kHz" };
                MultiSelect filter = new MultiSelect(labelX, fader3Y, labels, param.filter, nBaseIndex+2);
                filter.ValueChanged = cbu;

                TextBlock labelFilter = new TextBlock();
                labelFilter.Text = "Output Filter";
                labelFilter.FontFamily = new FontFamily("Trebuchet MS");
                labelFilter.FontSize = labelTextSize;
                labelFilter.Foreground = new SolidColorBrush(Colors.White);
                labelFilter.SetValue(Canvas.LeftProperty, (double)(labelX));
                labelFilter.SetValue(Canvas.TopProperty, (double)(fader3Y + labelOffset));

                Children.Add(l);
                Children.Add(r);
                Children.Add(labelLeft);
                Children.Add(labelRight);
                Children.Add(filter);
                Children.Add(labelFilter);
            }
        }

        /// <summary>
        /// GUI elements that make-up the clickable section diagram.
        /// </summary>
        public class SectionDiagram : Canvas
        {
            /// <summary>
            /// Receives the new and old page numbers, in that order.
            /// </summary>
            public delegate void SectionChangeDelegate(uint nNewSection, uint nOldSection);

            SectionDiagramButton[] buttons;
            uint nSelection;
            SectionChangeDelegate cb;

            /// <summary>
            /// Lays out ten buttons whose numbers match MainWindow.sections. They are placed in
            /// columns 53 px apart starting at x 16, on rows at y 60, 99 and 138. Button 0 is at
            /// (16, 60); buttons 4, 5 and 6 share the column at 175, one per row.
            /// </summary>
            public SectionDiagram(uint nSelection, SectionChangeDelegate cb)
            {
                Background = new SolidColorBrush(Colors.Transparent);
                SetValue(Canvas.LeftProperty, (double)25);
                SetValue(Canvas.TopProperty, (double)38);
                Width = 367;
                Height = 215;
                this.nSelection = nSelection;
                this.cb = cb;

                uint y = 60;
                uint y1 = y + 39;
                uint y2 = y1 + 39;

                uint x = 16;
                buttons = new SectionDiagramButton[10];

                buttons[0] = new SectionDiagramButton(x, y, new SectionDiagramButton.ImageClickedHandler(OnClick), 0, false);
                buttons[1] = new SectionDiagramButton(x, y1, new SectionDiagramButton.ImageClickedHandler(OnClick), 1, false);
                x += 53;
                buttons[2] = new SectionDiagramButton(x, y1, new SectionDiagramButton.ImageClickedHandler(OnClick), 2, false);
                x += 53;
                buttons[3] = new SectionDiagramButton(x, y1, new SectionDiagramButton.ImageClickedHandler(OnClick), 3, false);
                x += 53;
                buttons[4] = new SectionDiagramButton(x, y, new SectionDiagramButton.ImageClickedHandler(OnClick), 4, false);
                buttons[5] = new SectionDiagramButton(x, y1, new SectionDiagramButton.ImageClickedHandler(OnClick), 5, false);
                buttons[6] = new SectionDiagramButton(x, y2, new SectionDiagramButton.ImageClickedHandler(OnClick), 6, false);
                x += 53;
                buttons[7] = new SectionDiagramButton(x, y1, new SectionDiagramButton.ImageClickedHandler(OnClick), 7, false);
                x += 53;
                buttons[8] = new SectionDiagramButton(x, y1, new SectionDiagramButton.ImageClickedHandler(OnClick), 8, false);
                buttons[9] = new SectionDiagramButton(x, y2, new SectionDiagramButton.ImageClickedHandler(OnClick), 9, false);
                // The starting selection must be below 10, or indexing the array throws.
                buttons[nSelection].Select(true);

                for (uint i = 0; i < 10; i++)
                    Children.Add(buttons[i]);
            }

            /// <summary>
            /// Moves the selection mark to the clicked button and then reports the change. The new
            /// page is passed first, the old one second.
            /// </summary>
            void OnClick(SectionDiagramButton btn, uint ctx)
            {
                uint old = nSelection;
                buttons[nSelection].Select(false);
                nSelection = ctx;
                buttons[nSelection].Select(true);
                if (cb != null)
                    cb(ctx, old);
            }
        }

        /// <summary>
        /// GUI element for displaying gain and AGC levels.
        /// </summary>
        public class MeterSection : Canvas
        {
            /// <summary>
            /// Pixel heights of the bars and the dB span each one covers, for the in/out meters and
            /// for the AGC and final meters. Window_Loaded sends these to the processor before any
            /// level report arrives.
            /// </summary>
            public const byte ioMeterHeight = 105;
            public const byte ioMeterdB = 39;
            public const byte otherMeterHeight = 88;
            public const byte otherMeterdB = 27;
            IoMeter inL;
            IoMeter inR;
            IoMeter outL;
            IoMeter outR;
            AgcMeter wbAgc;
            AgcMeter loAgc;
            AgcMeter midAgc;
            AgcMeter hiAgc;
            AgcMeter finL;
            AgcMeter finR;
            Image wbLed;
            Image loLed;
            Image midLed;
            Image hiLed;

            /// <summary>
            /// Creates an AGC bar at (x, y) and adds it to the given canvas in one step.
            /// </summary>
            AgcMeter NewAgcMeter(Canvas c, double x, double y)
            {
                AgcMeter tmp = new AgcMeter(x, y);
                c.Children.Add(tmp);
                return tmp;
            }

            /// <summary>
            /// Each AGC lamp starts hidden and sits 4 px right of and 8 px above its bar.
            /// </summary>
            Image NewLed(Canvas c, double x, double y)
            {
                Image tmp = new Image();
                tmp.Source = Loaders.LoadImageSource("led_agc.png");
                tmp.Visibility = Visibility.Hidden;
                tmp.SetValue(Canvas.LeftProperty, x + 4);
                tmp.SetValue(Canvas.TopProperty, y - 8);
                c.Children.Add(tmp);
                return tmp;
            }

            /// <summary>
            /// Places the four in/out bars, then the four AGC bars with lamps, then the two final
            /// bars. Each x is a running offset from the previous bar. The last call draws a
            /// default PresetLevels so the meters start in a defined state.
            /// </summary>
            public MeterSection(uint x, uint y)
            {
                SetValue(Canvas.LeftProperty, (double)x);
                SetValue(Canvas.TopProperty, (double)y);
                Background = new SolidColorBrush(Colors.Transparent);
                Width = 319;
                Height = 173;
                
                // input and output gain
                double curx = 33.0;
                // The AGC and final bars sit 17 px lower than the in/out bars, because their bars
                // are shorter: 88 against 105.
                double cury = 54.0;
                inL = new IoMeter(curx,cury);
                Children.Add(inL);
                curx += 15;
                inR = new IoMeter(curx, cury);
                Children.Add(inR);
                curx += 47;
                outL = new IoMeter(curx, cury);
                Children.Add(outL);
                curx += 15;
                outR = new IoMeter(curx, cury);
                Children.Add(outR);

                // wide band and low agc
                cury += 17;
                // Gaps of 47 to 48 px separate the groups, while bars within a group are 15 px
                // apart.
                curx += 48;
                wbAgc = NewAgcMeter(this, curx, cury);
                wbLed = NewLed(this, curx, cury);
                curx += 43;
                loAgc = NewAgcMeter(this, curx, cury);
                loLed = NewLed(this, curx, cury);
                
                // mid and high agc
                curx += 15;
                midAgc = NewAgcMeter(this, curx, cury);
                midLed = NewLed(this, curx, cury);
                curx += 15;
                hiAgc = NewAgcMeter(this, curx, cury);
                hiLed = NewLed(this, curx, cury);
                
                // final agc
                curx += 48;
                finL = NewAgcMeter(this, curx, cury);
                curx += 15;
                finR = NewAgcMeter(this, curx, cury);
                SetMeters(new PresetLevels());
            }
     
            /// <summary>
            /// In/out levels go straight to their bars. Each lamp shows only while its control flag
            /// is set.
            /// </summary>
            public void SetMeters(PresetLevels pm)
            {
                inL.SetLevel(pm.inL);
                inR.SetLevel(pm.inR);
                outL.SetLevel(pm.outL);
                outR.SetLevel(pm.outR);
                // Each AGC bar is given the distance from the top, so a reading of 20 is set as 68.
                wbAgc.SetLevel((uint)(otherMeterHeight - pm.wbMeter));
                wbLed.Visibility = (pm.wbControl) ? Visibility.Visible : Visibility.Collapsed;
                loAgc.SetLevel((uint)(otherMeterHeight - pm.loMeter));
                loLed.Visibility = (pm.loControl) ? Visibility.Visible : Visibility.Collapsed;
                midAgc.SetLevel((uint)(otherMeterHeight - pm.midMeter));
                midLed.Visibility = (pm.midControl) ? Visibility.Visible : Visibility.Collapsed;
                hiAgc.SetLevel((uint)(otherMeterHeight - pm.hiMeter));
                hiLed.Visibility = (pm.hiControl) ? Visibility.Visible : Visibility.Collapsed;
                finL.SetLevel((uint)(otherMeterHeight - pm.finL));
                finR.SetLevel((uint)(otherMeterHeight - pm.finR));
            }
        }

        /// <summary>
        /// Converts doubles to and from text with '.' as the decimal separator, whatever the
        /// current culture.
        /// </summary>
        private class USDouble
        {
            /// <summary>
            /// Reads an optional sign, whole digits, then an optional '.' and fraction digits.
            /// Parsing stops at the first other character. "-12.5" builds 125 with b = 10, giving
            /// 12.5 and then -12.5. "3e5" returns 3, and "5." returns 5. An empty string throws,
            /// because the first character is read without a length check.
            /// </summary>
            public static double Parse(string str)
            {
                int i = 0;
                double sign = 1.0;
                double tmp = 0.0;
                if (str[i] == '+')
                    ++i;
                else if (str[i] == '-')
                {
                    sign = -1.0;
                    ++i;
                }
                // The length check after each digit returns early for inputs that end inside the
                // whole part, such as "42".
                while (Char.IsDigit(str[i]))
                {
                    tmp *= 10.0;
                    tmp += (str[i] - '0');
                    ++i;
                    if (i >= str.Length)
                        return tmp * sign;
                }
                if (str[i] == '.')
                {
                    ++i;
                    if (i < str.Length)
                    {
                        double b = 1.0;
                        // Fraction digits are appended to the whole part and b counts powers of
                        // ten, so the division below puts the point back.
                        while (Char.IsDigit(str[i]))
                        {
                            tmp *= 10.0;
                            tmp += (str[i] - '0');
                            b *= 10.0;
                            ++i;
                            if (i >= str.Length)
                                break;
                        }
                        tmp /= b;
                    }
                }
                return tmp * sign;
            }

            /// <summary>
            /// Formats with the current culture and then turns any comma into a point. In a culture
            /// that writes 1,5 the result is "1.5", matching what Parse expects.
            /// </summary>
            public static string Format(double d)
            {
                string str = string.Format("{0}", d);
                str = str.Replace(',', '.');
                return str;
            }
        }
    }
}
