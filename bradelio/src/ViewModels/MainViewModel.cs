/*
 * Drives a WPF window that connects to one of several colour-measuring instruments, picked by a
 * brand code. It measures a sample when the web page hands over a token, then posts the result
 * through Syncer or returns it over a local bridge. A Timers.Timer and background tasks keep
 * probing the network and the device state. StartJob and the bridge's MeasureForBridge are the two
 * entry points for a measurement. jobLock guards the isJobRunning flag so only one measurement
 * runs at a time, while sdkLock serialises the calls into the instrument SDKs, including probing,
 * resets on a brand change and shutdown. The brand choice is saved to a text file under the local
 * application data folder and reloaded at startup.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using TsComm;
using bradelio.Utils;
using bradelio.Models;
using static bradelio.Models.Syncer;
using System.Net.Http;
using ImTools;
using ThreeNH;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Application = System.Windows.Application;
using BtsComm;
using Konicaminolta;
using Timer = System.Timers.Timer;
using ErrorCode = ThreeNH.ErrorCode;
using DeviceInfo = TsComm.DeviceInfo;
using StandardRecord = BtsComm.StandardRecord;

namespace bradelio.ViewModels
{
    public class MainViewModel : BindableBase
    {
        /// <summary>
        /// Backing list for BrandItems, filled by InitBrand. The cache loader and device detection
        /// accept a brand code only if it appears here, and index 0 is the fallback brand.
        /// </summary>
        private ObservableCollection<BrandItem> _brand_items;

        /// <summary>
        /// 品牌列表
        /// </summary>
        public ObservableCollection<BrandItem> BrandItems
        {
            get { return _brand_items; }
            set { _brand_items = value; RaisePropertyChanged("BrandItems"); }
        }

        /// <summary>
        /// Raises GetNetworkStateAndUserInfo and RefreshConnection on a thread-pool thread. Start
        /// creates and enables it, and login enables it again.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// A new object is made by topazerHandle for each job and kept here, so
        /// CloseAllInstrumentsLocked can disconnect the most recent one.
        /// </summary>
        private Topazer topazer;

        /// <summary>
        /// Serial port and MAC that TestBth5 connects with. They come either from the SnhBth
        /// setting or from a BLE scan in TestSnh30ByBluetooth.
        /// </summary>
        private string Bth5SelectedPortName = null;
        private string Bth5SelectedMAC = null;

        /// <summary>
        /// Backing field for the lazily created instrument property. disconnect and
        /// CloseAllInstrumentsLocked read the field directly, so they never create an instrument
        /// just to close it.
        /// </summary>
        private TsComm.Instrument instrumentField;
        /// <summary>
        /// Creates the TsComm.Instrument on first access and returns the same object afterwards.
        /// The property has no locking of its own; the methods that use it do so inside sdkLock.
        /// </summary>
        private TsComm.Instrument instrument => instrumentField ?? (instrumentField = new TsComm.Instrument());
        /// <summary>
        /// Created on the first YS60 job and reused. It stays open between jobs until a retry or
        /// CloseAllInstrumentsLocked closes it.
        /// </summary>
        private BtsComm.Instrument ys60Instrument;
        /// <summary>
        /// Obtained from ColorManagementMISDK.GetInstance on the first CM-23d job and kept for
        /// later jobs.
        /// </summary>
        private ColorManagementMISDK sdk;
        /// <summary>
        /// Port the SDK is connected on, or null. ConnectByPort sets it right after a successful
        /// Connect so CloseAllInstrumentsLocked can disconnect that port.
        /// </summary>
        private int? mndConnectedPort = null;
        /// <summary>
        /// camelCase JSON of the connected instrument's device info, embedded in ST and YS60 upload
        /// bodies. It is cleared when the ST instrument is reopened or the brand changes.
        /// </summary>
        private string deviceInformation;
        /// <summary>
        /// Measurement retry counter shared by the SNH, YS60 and ST measure loops. Each handler
        /// resets it to zero before its first attempt.
        /// </summary>
        private int MeasureErrorCount = 0;
        /// <summary>
        /// Upload retry counters: this one for UploadErrorInfo, ErrorCount for uploadDataBySNH and
        /// UploadData. RunJob resets both at the start of every job.
        /// </summary>
        private int UploadErrorInfoErrorCount = 0;
        private int ErrorCount = 0;
        /// <summary>
        /// The counter is checked before each send, so 5 allows five sync attempts; the sixth call
        /// sees the counter at 5 and stops.
        /// </summary>
        private const int UploadMaxRetry = 5;
        /// <summary>
        /// Error from the last failed ST measurement. Once MeasureSnhST700d gives up, it picks the
        /// message from this value, and Busy is reported as missing calibration.
        /// </summary>
        private TsComm.ErrorCode lastMeasureError = TsComm.ErrorCode.Success;

        /// <summary>
        /// Guarded by jobLock. While it is set, RefreshConnection skips probing and StartJob and
        /// MeasureForBridge refuse a second job.
        /// </summary>
        private bool isJobRunning = false;
        /// <summary>
        /// Set by disconnect. It is volatile so background refreshes and BindLocalBridge see it and
        /// stop touching instruments.
        /// </summary>
        private volatile bool disposed = false;
        /// <summary>
        /// Last observed open state of the ST instrument, updated wherever it is opened, probed or
        /// closed. It is volatile because HealthForBridge reports it without sdkLock when the lock
        /// is busy.
        /// </summary>
        private volatile bool lastKnownOpen = false;
        /// <summary>
        /// True after the first successful refresh. It switches later failures from the grey
        /// not-connected status to the red disconnected one, and it stops the connected log line
        /// from repeating.
        /// </summary>
        private bool everConnected = false;

        /// <summary>
        /// Controls the install-driver button. DetectConnectedDevice shows it when the device list
        /// cannot be read, nothing is found, or a found device has DriverOk false.
        /// </summary>
        private Visibility driverButtonVisibility = Visibility.Collapsed;
        /// <summary>
        /// Local server, created on the first BindLocalBridge call and stopped by disconnect.
        /// </summary>
        private LocalBridge bridge = null;
        /// <summary>
        /// Device info of the ST instrument as last read. It appears in the status text and in
        /// bridge responses, and it is null when not yet read or after a reopen cleared it.
        /// </summary>
        private DeviceInfo deviceInfo;
        /// <summary>
        /// Handoff from SnhSt700dHandleLocked to snhSt700dHandle. The locked part stores either the
        /// upload body or the error text here, so the network upload can run after sdkLock is
        /// released.
        /// </summary>
        private string pendingUploadData;
        private string pendingUploadError;

        private string _connection_text = "未连接";
        public string ConnectionText
        {
            get { return _connection_text; }
            set { _connection_text = value; RaisePropertyChanged("ConnectionText"); }
        }

        private string _connection_color = "#909399";
        public string ConnectionColor
        {
            get { return _connection_color; }
            set { _connection_color = value; RaisePropertyChanged("ConnectionColor"); }
        }

        public Visibility DriverButtonVisibility
        {
            get { return driverButtonVisibility; }
            set { driverButtonVisibility = value; RaisePropertyChanged("DriverButtonVisibility"); }
        }

        private string serialNumber {
            get;
            set;
        }
        public string SerialNumber {
            get
            {
                return serialNumber;
            }
            set
            {
                serialNumber = value;
                RaisePropertyChanged("SerialNumber");
            }
        }
        /// <summary>
        /// Guards only isJobRunning and is held briefly, never during a measurement. Where both
        /// locks are needed, jobLock is released before sdkLock is entered.
        /// </summary>
        private readonly object jobLock = new object();
        /// <summary>
        /// Serialises access to the instrument objects: probing, opening, measuring, closing and
        /// the brand-change reset. ProbeTsSeriesLocked, SnhSt700dHandleLocked and
        /// CloseAllInstrumentsLocked expect the caller to hold it.
        /// </summary>
        private readonly object sdkLock = new object();
        # region  基础变量
        /// <summary>
        /// Set true by successful opens and refreshes and cleared by failed refreshes and
        /// disconnect. For brands that are not polled, only jobs change it.
        /// </summary>
        private bool isConnect;
        public bool IsConnect
        {
            get
            {
                return isConnect;
            }
            set
            {
                isConnect = value;
                RaisePropertyChanged("IsConnect");
            }
        }
        private ObservableCollection<Log> _logList {
            get;
            set;
        }

        public ObservableCollection<Log> LogList {
            get
            {
                return _logList;
            }
            set
            {
                _logList = value;
                RaisePropertyChanged("LogList");
            }
        }

        /// <summary>
        /// Result of the last ping, written from the timer thread or the startup task.
        /// </summary>
        private bool networkState;
        public bool NetworkState {
            get
            {
                return networkState;
            }
            set
            {
                networkState = value;
                RaisePropertyChanged("NetworkState");
            }
        }

        /// <summary>
        /// Public auto-property used as ClientVersion's store; assigning it directly raises no
        /// change notification.
        /// </summary>
        public string clientVersion { get; set; }
        public string ClientVersion
        {
            get
            {
                return clientVersion;
            }
            set
            {
                clientVersion = value;
                RaisePropertyChanged("ClientVersion");
            }
        }

        /// <summary>
        /// Assigning this backing property directly, as SetBrandAuto does, bypasses both the
        /// notification and OnBrandChanged.
        /// </summary>
        public string selectedDeviceType {
            get; set;
        }
        public string SelectedDeviceType
        {
            get
            {
                return selectedDeviceType;
            }
            set
            {
                // Selecting the same brand again is a no-op, so no reset or re-probe happens.
                if (selectedDeviceType == value) return;
                selectedDeviceType = value;
                RaisePropertyChanged("SelectedDeviceType");
                // Runs after the notification. During construction it does nothing, because
                // brandInitDone is still false.
                OnBrandChanged();
            }
        }

        /// <summary>
        /// 切换品牌后重新检测设备（品牌非法为SDK崩溃根因）
        /// </summary>
        private void OnBrandChanged()
        {
            // Skips the assignment made at startup by GetDeviceBrandTypeCache, which would
            // otherwise rewrite the cache and close instruments during construction.
            if (!brandInitDone) return;
            everConnected = false;
            IsConnect = false;
            SetStatus("未连接", "#909399");
            // Saves the newly chosen brand at once and marks the cache valid, so later startups
            // skip auto-selection.
            SetDeviceBrandTypeCache();
            // Closing runs on a background task because it must wait for sdkLock, which a probe or
            // a non-ST job may hold. While a job is running, the RefreshConnection that follows
            // returns early.
            Task.Run(() =>
            {
                try
                {
                    lock (sdkLock)
                    {
                        CloseAllInstrumentsLocked();
                        deviceInfo = null;
                        deviceInformation = null;
                    }
                }
                catch (Exception) { }
                try { RefreshConnection(); }
                catch (Exception) { }
            });
        }

        public DelegateCommand<string> ExecuteCommand
        {
            get; private set;
        }
        # endregion

        private ThreeNH.Spectrophotometer spectrophotometer = new Spectrophotometer();

        public MainViewModel()
        {
            this.ClientVersion = "v" + Application.ResourceAssembly.GetName().Version.ToString();
            this.LogList = new ObservableCollection<Log>();
            this.SerialNumber = string.Empty;
            ExecuteCommand = new DelegateCommand<string>(Execute);

            // Order matters here. InitBrand must fill BrandItems before GetDeviceBrandTypeCache
            // validates the cached code. brandInitDone is raised only afterwards, so restoring the
            // selection does not trigger OnBrandChanged.
            InitBrand();

            // 后台探测网络，不阻塞启动
            Task.Run(() => GetNetworkStateAndUserInfo(null, null));
            // Start enables the 8-second timer before the startup detection below finishes. Timer
            // refreshes and that detection take sdkLock, so they do not touch the device at the
            // same time.
            Start();
            GetDeviceBrandTypeCache();

            brandInitDone = true;

            // When App.ProtocolRegisterError holds text, it is logged together with advice to
            // allow the registration in security software.
            if (!string.IsNullOrEmpty(App.ProtocolRegisterError))
            {
                addLog("浏览器唤起协议注册失败：" + App.ProtocolRegisterError, "#F00");
                addLog("若安全软件(如360)弹了拦截提示，请选\"允许\"，否则网页点测色没反应", "#E6A23C");
            }

            // 启动阶段做一次检测：避免首次打开网页时提示安装驱动
            Task.Run(() =>
            {
                // Detection runs before the first explicit refresh, so an auto-selected ST brand
                // is already set when RefreshConnection probes. Each step swallows its own
                // exceptions so one failing does not skip the other.
                try { DetectConnectedDevice(); }
                catch (Exception) { }

                try { RefreshConnection(); }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// 品牌列表
        /// </summary>
        private void InitBrand()
        {
            // Each Type is the brand code used throughout: the handler switch in RunJob, driver
            // selection and the cache file. The first entry, snh, is the default.
            BrandItems = new ObservableCollection<BrandItem>
            {
                new BrandItem(){Type = "snh", Name = "三恩时YS30系列"},
                new BrandItem(){Type = "snh-YS60", Name = "三恩时YS60系列"},
                new BrandItem(){Type = "snh-ST700d", Name = "三恩时ST60/ST70系列"},
                new BrandItem(){Type = "xrite", Name = "爱色丽MA3"},
                new BrandItem(){Type = "mnd-cm23d", Name = "美能达CM-23d"}
            };
        }

        /// <summary>
        /// 0 or 1 flag, changed with Interlocked, that keeps the startup task and overlapping timer
        /// ticks from pinging at the same time.
        /// </summary>
        private int pingRunning = 0;

        private void GetNetworkStateAndUserInfo(object sender, EventArgs e)
        {
            // Exchange returns the previous value. If it was already 1, another ping is running
            // and this call returns; otherwise this call owns the flag until the finally block
            // resets it.
            if (Interlocked.Exchange(ref pingRunning, 1) == 1) return;
            try
            {
                PingOnce();
            }
            finally
            {
                Interlocked.Exchange(ref pingRunning, 0);
            }
        }

        private void PingOnce()
        {
            PingReply reply = null;
            try
            {
                using (Ping ping = new Ping())
                {
                    // Ping needs a bare host, so everything from the first colon on is dropped,
                    // e.g. server:8080 becomes server. A value without a colon is used as is.
                    string url = ConfigurationManager.AppSettings["Url"];
                    url = url.IndexOf(":") == -1 ? url : url.Substring(0, url.IndexOf(":"));
                    // Waits at most 1000 ms. A failed or timed-out reply, or any exception such as
                    // a missing Url setting, leaves NetworkState false.
                    reply = ping.Send(url, 1000);
                }
            }
            catch (Exception)
            {
                reply = null;
            }

            if (reply != null && reply.Status == IPStatus.Success)
            {
                NetworkState = true;
            }
            else
            {
                NetworkState = false;
            }
        }

        /// <summary>
        /// 品牌选择缓存放可写目录（旧版写在 exe 目录，安装到 Program Files 后无写权限）
        /// </summary>
        private static string AppDataDir
        {
            get
            {
                // The cache sits in the per-user local application data folder because the install
                // directory may not be writable.
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltaTia");
            }
        }

        /// <summary>
        /// Computed once when the type is initialised. The legacy path beside the executable is
        /// only read, to migrate an older cache.
        /// </summary>
        private static string deviceTypePath = System.IO.Path.Combine(AppDataDir, "deviceType.txt");
        private static string legacyDeviceTypePath = System.Windows.Forms.Application.StartupPath + "\\deviceType.txt";
        private bool brandInitDone = false;
        /// <summary>
        /// True when the cache named a known brand or a brand was saved. DetectConnectedDevice then
        /// leaves the selection alone.
        /// </summary>
        private bool hasValidBrandCache = false;

        private void GetDeviceBrandTypeCache()
        {
            try
            {
                // Copies the old file only when no new one exists, so a newer choice is never
                // replaced by the legacy one. A migration failure is logged and reading continues.
                if (!System.IO.File.Exists(deviceTypePath) && System.IO.File.Exists(legacyDeviceTypePath))
                {
                    System.IO.Directory.CreateDirectory(AppDataDir);
                    System.IO.File.Copy(legacyDeviceTypePath, deviceTypePath, true);
                }
            }
            catch (Exception ex)
            {
                addLog("品牌选择迁移失败：" + ex.Message, "#E6A23C");
            }

            try
            {
                // Only the text before the first '|' is the brand code, e.g. 'snh-YS60|extra'
                // selects snh-YS60. An unknown code or an empty file falls back to BrandItems[0],
                // and so does a missing file, where ReadAllText throws.
                string cache = System.IO.File.ReadAllText(deviceTypePath).Trim();
                string[] splits = cache.Split('|');
                if (splits.Length > 0 && BrandItems.Any(x => x.Type == splits[0]))
                {
                    hasValidBrandCache = true;
                    // Assigning the property here does not run OnBrandChanged's reset, since
                    // brandInitDone is still false.
                    SelectedDeviceType = splits[0];
                }
                else
                {
                    SelectedDeviceType = BrandItems[0].Type;
                }
            }
            catch
            {
                SelectedDeviceType = BrandItems[0].Type;
            }
        }

        /// <summary>
        /// 探测成功后自动把下拉框选到对应品牌（用户未手动选过时生效）
        /// </summary>
        private void SetBrandAuto(string type)
        {
            // Writes the backing field, not the property, so an auto-detected brand neither
            // triggers the reset in OnBrandChanged nor reaches the cache. RunJob saves it only
            // after a successful measurement.
            if (selectedDeviceType == type) return;
            selectedDeviceType = type;
            try
            {
                // Runs on background tasks, so the notification is posted to the UI dispatcher.
                // Without an application or dispatcher, it is skipped.
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() => RaisePropertyChanged("SelectedDeviceType")));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 启动时检测已连接的色差仪，按其品牌选中对应驱动按钮，省得用户去猜
        /// </summary>
        private void DetectConnectedDevice()
        {
            try
            {
                // An unavailable result shows the driver button and returns before any
                // auto-selection.
                DeviceDetector.Result res = DeviceDetector.Detect();
                if (!res.Available)
                {
                    DriverButtonVisibility = Visibility.Visible;
                    addLog("读不到系统设备列表，跳过自动识别", "#E6A23C");
                    return;
                }

                if (res.Found.Count == 0)
                {
                    DriverButtonVisibility = Visibility.Visible;
                }
                else
                {
                    // Exclusive matches are logged in green and others in orange. The button stays
                    // visible if any match has DriverOk false.
                    bool anyMissing = false;
                    foreach (DeviceDetector.Match m in res.Found)
                    {
                        addLog("检测到 " + m.Display, m.Exclusive ? "Green" : "#E6A23C");
                        if (!m.DriverOk)
                        {
                            anyMissing = true;
                            addLog("上面这个设备的驱动未安装，请点\"装驱动\"", "#F00");
                        }
                    }
                    DriverButtonVisibility = anyMissing ? Visibility.Visible : Visibility.Collapsed;
                }

                // A remembered brand takes precedence over detection, so an earlier user choice is
                // not replaced.
                if (hasValidBrandCache) return;

                // Picks the first exclusive match whose brand code is in BrandItems; without one,
                // it falls back to opening the ST instrument through ProbeTsSeries.
                DeviceDetector.Match exclusive = res.Found.Find(x => x.Exclusive);
                if (exclusive != null && BrandItems.Any(x => x.Type == exclusive.DeviceBrandNo))
                {
                    SetBrandAuto(exclusive.DeviceBrandNo);
                    addLog("已自动选择设备品牌，如不对请手动改", "#E6A23C");
                }
                else if (ProbeTsSeries())
                {
                    // ST系列驱动和CH341通用驱动共用，设备管理器里看不区分，只能探测
                    SetBrandAuto("snh-ST700d");
                    addLog("已自动识别为三恩时TS系列(ST60/ST70)", "Green");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 探测当前是不是三恩时TS系列
        /// </summary>
        private bool ProbeTsSeries()
        {
            // Takes sdkLock so the probe cannot collide with a refresh or a job. Callers that
            // already hold the lock use ProbeTsSeriesLocked.
            lock (sdkLock)
            {
                return ProbeTsSeriesLocked();
            }
        }

        private bool ProbeTsSeriesLocked()
        {
            try
            {
                // An instrument that is already open counts as detected without touching the port
                // again.
                if (instrument.IsOpen)
                {
                    lastKnownOpen = true;
                    return true;
                }
                bool ok = instrument.Open() == TsComm.ErrorCode.Success;
                if (!ok)
                {
                    // 蓝牙型ST仪器（如ST60-2BT）不在USB设备树上，探测失败时再试蓝牙枚举
                    ok = instrument.OpenByBleDongle() == TsComm.ErrorCode.Success;
                }
                // A successful probe closes the instrument again, so after a probe it is closed
                // and lastKnownOpen is false either way. For the ST brand, RefreshConnection
                // reopens it.
                if (ok) instrument.Close();
                lastKnownOpen = false;
                return ok;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Test whether SNH device is connected
        /// </summary>
        /// <returns>true if success</returns>
        private bool TestSnh30()
        {
            //检测usb是否连接
            if (spectrophotometer.IsOpen())
            {
                // Closes any existing connection first, so every call makes a fresh Open.
                // MeasureSNH relies on this to reconnect between its retries.
                spectrophotometer.Close();
            }
            ErrorCode errorCode = spectrophotometer.Open();
            if (errorCode == ErrorCode.Success)
            {
                addLog("连接设备成功", "Green");
                return true;
            }
            else
            {
                addLog("USB未找到设备，尝试蓝牙连接", "#E6A23C");
                return TestSnh30ByBluetooth();
            }
        }

        private bool TestSnh30ByBluetooth()
        {
            // SnhBth has the form port|MAC|serial and needs at least two fields. When valid, only
            // that pair is tried and no scan runs, e.g. 'COM5|mac|sn' tries COM5 with that MAC. A
            // malformed value is logged and the scan below runs instead.
            string snhBth = ConfigurationManager.AppSettings["SnhBth"];
            if (!string.IsNullOrEmpty(snhBth))
            {
                string[] infos = snhBth.Split('|');
                if (infos.Length >= 2) {
                    Bth5SelectedPortName = infos[0];
                    Bth5SelectedMAC = infos[1];
                    return TestBth5();
                }
                addLog("SnhBth 配置格式错误，应为 串口|MAC|序列号", "#F00");
            }

            // Candidate ports: the one UsbUtils.GetCOMPort returns comes first, then every other
            // serial port name, without duplicates.
            List<string> ports = new List<string>();
            string donglePort = UsbUtils.GetCOMPort();
            if (!string.IsNullOrEmpty(donglePort))
            {
                ports.Add(donglePort);
            }
            foreach (string name in SerialPort.GetPortNames())
            {
                if (!ports.Contains(name)) ports.Add(name);
            }

            if (ports.Count == 0)
            {
                addLog("未找到任何串口，请检查蓝牙适配器是否插好、驱动是否已装", "#F00");
                return false;
            }

            // Ports are scanned in that order. On a port with devices, each MAC is tried in turn
            // and the first that connects ends the search; otherwise scanning moves on,
            // overwriting the selected port and MAC.
            foreach (string port in ports)
            {
                BleSlaveDevice[] devices;
                if (Spectrophotometer.ScanBleSlaves(port, out devices) == ErrorCode.Success
                    && devices != null && devices.Length > 0)
                {
                    foreach (BleSlaveDevice d in devices)
                    {
                        addLog("发现蓝牙色差仪 " + port + "|" + d.MAC + "|" + d.Name, "#333");
                    }
                    Bth5SelectedPortName = port;
                    foreach (BleSlaveDevice device in devices)
                    {
                        Bth5SelectedMAC = device.MAC;
                        if (TestBth5()) return true;
                    }
                }
            }

            // Reached when no port gave a connectable device. ProbeTsSeries is used here only to
            // suggest that the ST brand may be the right choice.
            addLog("未扫描到蓝牙色差仪，请确认仪器已开机并处于蓝牙模式", "#F00");
            // 用户可能选错了品牌（TS系列被当成SNH30），扫描失败时提示一下
            if (ProbeTsSeries())
            {
                addLog("检测到的设备是三恩时TS系列(ST60/ST70)，请在上方下拉框改选该品牌", "#F00");
            }
            return false;
        }

        /// <summary>
        ///  BTS  5 bluetooth test
        /// </summary>
        private bool TestBth5()
        {
            // Needs both a port and a MAC; if either is missing, it returns false without logging.
            if (string.IsNullOrEmpty(Bth5SelectedMAC) || string.IsNullOrEmpty(Bth5SelectedPortName))
            {
                return false;
            }
            // On success this path sets IsConnect, while the USB path in TestSnh30 leaves
            // IsConnect unchanged.
            ErrorCode errorCode = spectrophotometer.OpenDeviceByBleDongle(Bth5SelectedPortName, Bth5SelectedMAC);
            if (errorCode != ErrorCode.Success)
            {
                addLog("设备未连接" + errorCode, "#F00");
                return false;
            }

            addLog("连接设备成功", "Green");
            IsConnect = true;
            return true;
        }

        /// <summary>
        /// Regularly execute GetNetworkStateAndUserInfo and RefreshConnection
        /// </summary>
        private void Start() {
            timer = new Timer();
            // Both handlers run on each tick. The ping is skipped while one is still running, and
            // RefreshConnection returns early during a job.
            timer.Elapsed += new ElapsedEventHandler(GetNetworkStateAndUserInfo);
            timer.Elapsed += (sender, e) => RefreshConnection();
            // The timer fires every 8 seconds on a thread-pool thread; it refreshes NetworkState
            // and the connection indicator.
            timer.Interval = 8000;
            timer.Enabled = true;
        }

        /// <summary>
        /// Handles the ExecuteCommand parameters 'login' and 'installDriver'; any other string is
        /// ignored.
        /// </summary>
        private void Execute(String obj)
        {
            if (obj == "login")
            {
                login();
                return;
            }
            if (obj == "installDriver")
            {
                InstallDriver();
                return;
            }
        }

        /// <summary>
        /// 主动探测设备连接状态，驱动"已连接/未连接"指示牌
        /// </summary>
        public void RefreshConnection()
        {
            // The job check and the probe use separate locks, taken one after the other. A job
            // that starts in between is kept apart from the probe by sdkLock rather than being
            // skipped.
            lock (jobLock)
            {
                if (isJobRunning) return;
            }
            lock (sdkLock)
            {
                // Once disconnect has run, refreshes no longer touch instruments.
                if (disposed) return;
                try
                {
                    bool? ok = TryConnectCurrentBrand();
                    // null means the brand connects only while measuring. TryConnectCurrentBrand
                    // has already set the status, and IsConnect is left unchanged.
                    if (ok == null) return;
                    if (ok.Value)
                    {
                        // The device is logged only on the first success after startup or a brand
                        // change, so 8-second ticks do not flood the log.
                        if (!everConnected) addLog("设备已连接" + DescribeDevice(), "Green");
                        SetStatus("已连接" + DescribeDeviceShort(), "#67C23A");
                        IsConnect = true;
                        everConnected = true;
                    }
                    else
                    {
                        // Before any success the status is not-connected in grey; after one it is
                        // disconnected in red. The disconnect line is logged only while IsConnect
                        // was still true, so once per drop.
                        SetStatus(everConnected ? "已断开" : "未连接", everConnected ? "#F56C6C" : "#909399");
                        if (everConnected && IsConnect) addLog("设备已断开", "#F00");
                        IsConnect = false;
                    }
                }
                catch (Exception)
                {
                    // An exception from the SDK is treated like a failed probe, but without the
                    // log line.
                    SetStatus(everConnected ? "已断开" : "未连接", everConnected ? "#F56C6C" : "#909399");
                    IsConnect = false;
                }
            }
        }

        private void SetStatus(string text, string color)
        {
            ConnectionText = text;
            ConnectionColor = color;
        }

        /// <summary>
        /// Long form with model and serial number, used for the log line. It is empty when there is
        /// no device info or no model; DescribeDeviceShort gives just the model for the status
        /// text.
        /// </summary>
        private string DescribeDevice()
        {
            if (deviceInfo != null && !string.IsNullOrEmpty(deviceInfo.Model))
                return "（" + deviceInfo.Model + " SN:" + deviceInfo.Sn + "）";
            return "";
        }

        private string DescribeDeviceShort()
        {
            if (deviceInfo != null && !string.IsNullOrEmpty(deviceInfo.Model))
                return "（" + deviceInfo.Model + "）";
            return "";
        }

        /// <summary>
        /// 按当前选中的品牌探测设备。返回 null 表示该品牌状态未知
        /// </summary>
        private bool? TryConnectCurrentBrand()
        {
            // No selected brand counts as not connected.
            if (String.IsNullOrEmpty(SelectedDeviceType)) return false;

            if (SelectedDeviceType.Equals("snh-ST700d"))
            {
                // Fast path: an open instrument that answers GetDeviceInfo counts as connected
                // without reopening. One that no longer answers is closed, so the reopen below
                // starts clean.
                if (instrument.IsOpen)
                {
                    DeviceInfo info;
                    if (instrument.GetDeviceInfo(out info) == TsComm.ErrorCode.Success)
                    {
                        this.deviceInfo = info;
                        lastKnownOpen = true;
                        return true;
                    }
                    try { instrument.Close(); } catch { }
                    lastKnownOpen = false;
                }
                // Device info is cleared before reopening, so a failed reopen does not keep
                // showing the old device.
                deviceInfo = null;
                deviceInformation = null;
                // The quiet open writes no log lines, so polling every 8 seconds stays silent.
                // Success returns true even if GetDeviceInfo fails, leaving deviceInfo null.
                if (OpenTsInstrumentQuiet() != TsComm.ErrorCode.Success) return false;
                DeviceInfo newInfo;
                if (instrument.GetDeviceInfo(out newInfo) == TsComm.ErrorCode.Success)
                {
                    deviceInfo = newInfo;
                    this.deviceInformation = JsonConvert.SerializeObject(newInfo,
                        new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
                }
                return true;
            }

            // Other brands are not polled; their connection is made inside each job, so a neutral
            // ready text is shown and the state is reported as unknown.
            SetStatus("就绪（该品牌在测色时连接）", "#909399");
            return null;
        }

        /// <summary>
        /// 点击"装驱动"按钮：自动下载并启动安装程序
        /// </summary>
        private void InstallDriver()
        {
            // Runs the download and install flow on a thread-pool task, off the UI thread.
            Task.Run(async () => { await InstallDriverAsync(); });
        }

        /// <summary>
        /// 用浏览器打开驱动下载页（自动下载失败时的兜底）
        /// </summary>
        private void OpenDriverPage()
        {
            // Uses the DriverPageUrl setting and falls back to a built-in address when the setting
            // is empty or missing.
            string url = System.Configuration.ConfigurationManager.AppSettings["DriverPageUrl"];
            if (string.IsNullOrEmpty(url)) url = "https://www.vendor.example/download";
            addLog("驱动下载页：" + url, "#E6A23C");
            try
            {
                BrowserHelper.OpenBrowserUrl(url, BrowserHelper.BrowserType.Google);
            }
            catch (Exception) { }
        }

        private async Task InstallDriverAsync()
        {
            // 两类：在驱动包里的、单独下载的
            List<Tuple<string, string>> inPackage = new List<Tuple<string, string>>();
            // Each tuple is (file name, command-line arguments). inPackage files come from the
            // brand's driver package directory; standalone files are fetched one by one from the
            // base URL.
            List<Tuple<string, string>> standalone = new List<Tuple<string, string>>();

            if (SelectedDeviceType.Equals("snh") || SelectedDeviceType.Equals("snh-YS60"))
            {
                inPackage.Add(Tuple.Create("YS30-Driver\\DPInst.exe", ""));
                standalone.Add(Tuple.Create("CH341SER.EXE", ""));
            }
            else if (SelectedDeviceType.Equals("snh-ST700d"))
            {
                // The ST installer is chosen by OS bitness.
                inPackage.Add(Tuple.Create(Environment.Is64BitOperatingSystem
                    ? "VCP_V1.5.0_Setup_W7_x64_64bits.exe" : "VCP_V1.5.0_Setup_W7_x86_32bits.exe", ""));
                standalone.Add(Tuple.Create("CH341SER.EXE", ""));
                standalone.Add(Tuple.Create("vc_redist.x86.exe", "/install /quiet /norestart"));
            }
            else if (SelectedDeviceType.Equals("xrite"))
            {
                inPackage.Add(Tuple.Create("MA5QC_USB_Driver_1.0_Installer.exe", ""));
                inPackage.Add(Tuple.Create("Topaz SDK_1.0.4.0_Installer.exe", ""));
            }
            else
            {
                // Brands without a list here, such as mnd-cm23d, only get the driver page opened
                // in the browser.
                addLog("该设备暂无可自动安装的驱动", "#F00");
                OpenDriverPage();
                return;
            }

            string baseUrl = System.Configuration.ConfigurationManager.AppSettings["DriverBaseUrl"];
            if (string.IsNullOrEmpty(baseUrl)) baseUrl = "https://file.vendor.example/client/drivers";

            // YS60 shares the snh package, so both brands request the same package name.
            string pkgBrand = SelectedDeviceType.Equals("snh-YS60") ? "snh" : SelectedDeviceType;

            if (inPackage.Count > 0)
            {
                // EnsurePackageAsync returns the local package directory, or null. On null the
                // browser fallback opens and nothing is run.
                string dir = await DriverInstaller.EnsurePackageAsync(baseUrl, pkgBrand, addLog);
                if (dir == null)
                {
                    addLog("自动安装未完成，已打开官网驱动下载页", "#E6A23C");
                    OpenDriverPage();
                    return;
                }
                foreach (Tuple<string, string> item in inPackage)
                {
                    string exe = System.IO.Path.Combine(dir, item.Item1);
                    // A file missing from the package is logged and skipped. A Run that returns
                    // false ends the whole flow, standalone installers included.
                    if (!System.IO.File.Exists(exe))
                    {
                        addLog("驱动包里缺少 " + item.Item1, "#F00");
                        continue;
                    }
                    if (!DriverInstaller.Run(exe, item.Item2, addLog)) return;
                }
            }

            foreach (Tuple<string, string> item in standalone)
            {
                // A standalone file that cannot be obtained is logged and skipped; it does not
                // stop the flow.
                string file = await DriverInstaller.EnsureFileAsync(baseUrl, item.Item1, addLog);
                if (file == null) { addLog("跳过 " + item.Item1 + "（拿不到文件）", "#F00"); continue; }
                if (!DriverInstaller.Run(file, item.Item2, addLog)) return;
            }

            // The completion message is logged even when some files were skipped.
            addLog("驱动安装流程已结束，请重新连接设备", "Green");
            // 重新探测，指示按钮能变绿
            DetectConnectedDevice();
        }

        private void login()
        {
            BrowserHelper.OpenBrowserUrl(System.Configuration.ConfigurationManager.AppSettings["Agreement"] + "://" + System.Configuration.ConfigurationManager.AppSettings["Url"]+ "/index", BrowserHelper.BrowserType.Google);
            timer.Enabled = true;
        }
        public void ClearLog()
        {
            try
            {
                // The clear is posted to the dispatcher, the same way addLog changes LogList.
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() => LogList.Clear()));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 执行测色任务（供协议回调和本地服务两条入口共用）
        /// </summary>
        public bool StartJob(string token)
        {
            // One job at a time: a request that arrives during a job is logged and refused with
            // false, not queued.
            lock (jobLock)
            {
                if (isJobRunning)
                {
                    addLog("上一个测色任务尚未结束，请稍候", "#E6A23C");
                    return false;
                }
                isJobRunning = true;
            }
            try
            {
                // finally clears the flag even when RunJob throws; a background refresh then
                // restores the status indicator.
                return RunJob(token);
            }
            finally
            {
                lock (jobLock)
                {
                    isJobRunning = false;
                }
                // 测完后指示牌恢复"已连接"
                Task.Run(() =>
                {
                    try { RefreshConnection(); }
                    catch (Exception) { }
                });
            }
        }

        private bool RunJob(string token)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    addLog("没有收到登录凭证，未发起测色（请回网页重新点测色）", "#F00");
                    return false;
                }
                token = token.ToLower();
                if (!token.StartsWith("calltuboc://tcctoken"))
                {
                    addLog("登录凭证格式不对，未发起测色（请回网页重新点测色）", "#F00");
                    return false;
                }
                token = token.Substring(20).Replace("/", "");
                // A URI that is just the prefix and slashes leaves an empty token and is refused.
                if (string.IsNullOrWhiteSpace(token))
                {
                    addLog("登录凭证为空，未发起测色（请回网页重新点测色）", "#F00");
                    return false;
                }

                addLog("系统处理中，请稍后...", "#F00");
                // Upload retry counters restart at zero for each job, so a failed job does not use
                // up the next one's retries.
                ErrorCount = 0;
                UploadErrorInfoErrorCount = 0;
                // The brand is read once, so changing the brand during a job does not switch
                // handlers midway. A code matching no branch leaves ok false.
                string deviceType = SelectedDeviceType;
                bool ok = false;
                // Every job but ST's holds sdkLock throughout, so a brand change cannot close its
                // instrument mid-measurement; ST's handler takes the lock itself.
                if (deviceType.Equals("snh"))
                {
                    lock (sdkLock) { ok = spectrophotometerHandle(token); }
                }
                else if (deviceType.Equals("snh-YS60"))
                {
                    lock (sdkLock) { ok = snhYS60Handle(token); }
                }
                else if (deviceType.Equals("snh-ST700d"))
                {
                    ok = snhSt700dHandle(token);
                }
                else if (deviceType.Equals("xrite"))
                {
                    lock (sdkLock) { ok = topazerHandle(token); }
                }
                else if (deviceType.Equals("mnd-cm23d"))
                {
                    lock (sdkLock) { ok = handleCM23d(token); }
                }
                // 只在测色成功后固化品牌，避免登录态探测结果反向污染设置
                if (ok) SetDeviceBrandTypeCache(deviceType);
                return ok;
            }
            catch (Exception e)
            {
                addLog("测色异常：" + e.Message, "#F00");
            }
            return false;
        }

        /// <summary>
        /// 把当前品牌写进缓存文件，下次启动直接选中
        /// </summary>
        private void SetDeviceBrandTypeCache()
        {
            // Used by OnBrandChanged to save the current selection.
            SetDeviceBrandTypeCache(SelectedDeviceType);
        }

        private void SetDeviceBrandTypeCache(string brand)
        {
            try
            {
                // Blank brands are not written. A write failure is logged and leaves
                // hasValidBrandCache as it was.
                if (!String.IsNullOrWhiteSpace(brand))
                {
                    System.IO.Directory.CreateDirectory(AppDataDir);
                    System.IO.File.WriteAllText(deviceTypePath, brand);
                    hasValidBrandCache = true;
                }
            }
            catch (Exception ex)
            {
                addLog("保存品牌选择失败：" + ex.Message, "#F00");
            }
        }

        /// <summary>
        /// 打开TS系列(TS700d)。ST仪器可能USB直连，也可能走蓝牙/USB蓝牙棒。
        /// </summary>
        private TsComm.ErrorCode OpenTsInstrument()
        {
            // Logging variant, used by jobs and by binding; every fallback step is logged.
            return OpenTsInstrument(false);
        }

        private TsComm.ErrorCode OpenTsInstrumentQuiet()
        {
            return OpenTsInstrument(true);
        }

        /// <param name="silent">true=探测轮询，失败不写日志（避免每8秒刷一遍USB没找到）</param>
        private TsComm.ErrorCode OpenTsInstrument(bool silent)
        {
            // Tries USB first; on failure it tries BLE through a dongle with the BlePort and
            // BleMac settings, passing null for each one that is empty.
            TsComm.ErrorCode rc = instrument.Open();
            if (rc != TsComm.ErrorCode.Success)
            {
                if (!silent) addLog("USB未找到设备，尝试蓝牙连接", "#E6A23C");
                string blePort = ConfigurationManager.AppSettings["BlePort"];
                string bleMac = ConfigurationManager.AppSettings["BleMac"];
                // A configured BlePort missing from the current serial port names is replaced by
                // null, e.g. BlePort COM7 with only COM3 present.
                if (!string.IsNullOrEmpty(blePort)
                    && Array.IndexOf(SerialPort.GetPortNames(), blePort) < 0)
                {
                    if (!silent) addLog("配置的BlePort(" + blePort + ")不存在，改用自动探测", "#E6A23C");
                    blePort = null;
                }
                rc = instrument.OpenByBleDongle(
                    string.IsNullOrEmpty(blePort) ? null : blePort,
                    string.IsNullOrEmpty(bleMac) ? null : bleMac);
            }
            // Every successful open sets SCI and SCE together; jobs and the bridge reject records
            // that lack either part.
            if (rc == TsComm.ErrorCode.Success)
                instrument.SetMeasurementParameter(
                    TsComm.MeasurementParameter.SpecularComponentIncluded,
                    TsComm.ScMode.SCIAndSCE);
            // Keeps the cached open state in step for HealthForBridge.
            lastKnownOpen = (rc == TsComm.ErrorCode.Success);
            return rc;
        }

        /// <summary>
        /// 仪器存储满导致测量失败时，删除最旧的一条测量记录腾出空间
        /// </summary>
        private void FreeOldestStandard()
        {
            try
            {
                TsComm.StandardRecord[] ret;
                // Requests one stored standard with the arguments 0 and 1 and deletes the Id of
                // the first record returned. Any failure is ignored, so the caller's retry goes
                // on.
                var rc = instrument.UploadStandards(out ret, 0, 1);
                if (rc == TsComm.ErrorCode.Success && ret != null && ret.Length > 0)
                {
                    instrument.DeleteStandard(ret[0].Id);
                    addLog("仪器存储已满，已清除最早的一条测量记录", "#E6A23C");
                }
            }
            catch { }
        }

        /// <summary>
        /// 处理三恩时TS系列(ST60/ST70)
        /// </summary>
        public bool snhSt700dHandle(string token)
        {
            // Measuring happens under sdkLock, and the network upload runs only after the lock is
            // released, so refreshes and health checks are not held up by a slow server.
            string uploadData;
            string errorText;
            bool ok;
            lock (sdkLock)
            {
                // The pending fields are reset under the lock so a result left over from an
                // earlier job cannot be uploaded.
                pendingUploadData = null;
                pendingUploadError = null;
                ok = SnhSt700dHandleLocked(token);
                uploadData = pendingUploadData;
                errorText = pendingUploadError;
            }
            // Data takes precedence over error text; when neither was set, nothing is sent.
            if (uploadData != null) uploadDataBySNH(uploadData, token);
            else if (errorText != null) UploadErrorInfo(token, errorText);
            pendingUploadData = null;
            pendingUploadError = null;
            return ok;
        }

        private bool SnhSt700dHandleLocked(string token)
        {
            // The instrument is opened here only when it is not already open. Its device info is
            // refreshed only in that case.
            if (!instrument.IsOpen)
            {
                TsComm.ErrorCode rc = OpenTsInstrument();
                if (rc != TsComm.ErrorCode.Success)
                {
                    addLog("设备未连接" + rc, "#F00");
                    pendingUploadError = "设备未连接";
                    return false;
                }
                addLog("连接设备成功", "Green");
                this.IsConnect = true;
                DeviceInfo info;
                if (instrument.GetDeviceInfo(out info) == TsComm.ErrorCode.Success)
                {
                    deviceInfo = info;
                    deviceInformation = JsonConvert.SerializeObject(info, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
                }
            }
            string businessJobId = GetJobId();
            // Starting the counter at zero gives MeasureSnhST700d up to three attempts.
            MeasureErrorCount = 0;
            return MeasureSnhST700d(token, businessJobId);
        }

        private bool MeasureSnhST700d(string token, string jobId)
        {
            // Trace: attempt 1 runs with count 0. After a failure, count 1 reopens the instrument
            // before attempt 2, count 2 runs attempt 3 as is, and count 3 stops with an error. So
            // MeasureStandard is called at most three times, with one reconnect.
            if (MeasureErrorCount == 1)
            {
                // ST仪器会进系统休眠：第一次失败时关掉重新建立连接
                if (instrument.IsOpen) instrument.Close();
                TsComm.ErrorCode rc = OpenTsInstrument();
                if (rc != TsComm.ErrorCode.Success)
                {
                    addLog("设备未连接" + rc, "#F00");
                    pendingUploadError = "设备未连接";
                    return false;
                }
            }
            if (MeasureErrorCount == 3)
            {
                // A last error of Busy is reported as needing black/white calibration; any other
                // code is shown by name.
                string msg = lastMeasureError == TsComm.ErrorCode.Busy
                    ? "仪器未校准，请先在仪器上完成黑白板校准"
                    : "测量失败(" + lastMeasureError + ")";
                addLog(msg, "#F00");
                pendingUploadError = msg;
                return false;
            }

            TsComm.StandardRecord record;
            var ec = instrument.MeasureStandard(out record);
            if (ec == TsComm.ErrorCode.Success)
            {
                // A successful record must carry both SCI and SCE. Otherwise the job fails, and
                // the message names the first part that is missing.
                if (record.Sci == null || record.Sce == null)
                {
                    addLog("测色数据缺少" + (record.Sci == null ? "SCI" : "SCE") + "，请在仪器上把含光方式设为SCI+SCE", "#F00");
                    pendingUploadError = "测色数据不完整";
                    return false;
                }
                string deviceType = SelectedDeviceType;
                // The body carries deviceInformation, the brand code, the SCI and SCE objects as
                // the instrument returned them, and the job id, in camelCase.
                var labData = JsonConvert.SerializeObject(new {
                deviceInformation = deviceInformation,
                deviceType = deviceType,
                sci = record.Sci,
                sce = record.Sce,
                jobId = jobId
                }, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
                MeasureErrorCount = 0;
                // Only stored here; snhSt700dHandle uploads it after sdkLock is released.
                pendingUploadData = labData;
                return true;
            }
            // A full store frees one record before the retry, and the failure still counts toward
            // the three attempts.
            if (ec == TsComm.ErrorCode.DeviceStorageFull)
            {
                FreeOldestStandard();
            }
            addLog("测量失败(" + ec + ")，重试中...", "#E6A23C");
            lastMeasureError = ec;
            MeasureErrorCount++;
            // Retries by recursion, with no delay between attempts.
            return MeasureSnhST700d(token, jobId);
        }

        /// <summary>
        /// spectrophotometerHandle 色差仪器测试
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public bool spectrophotometerHandle(string token)
        {
            string jobId = GetJobId();
            MeasureErrorCount = 0;
            return MeasureSNH(token, jobId);
        }
        /// <summary>
        /// MeasureSNH operation
        /// </summary>
        /// <returns></returns>
        private bool MeasureSNH(string token, string jobId)
        {
            // The call with count 4 gives up, so there are up to four attempts (counts 0 to 3).
            // Each starts with TestSnh30, which closes and reopens the device. A failed connection
            // waits 500 ms before retrying; a failed measurement retries at once.
            if (MeasureErrorCount > 3)
            {
                addLog("测量失败", "#F00");
                UploadErrorInfo(token,"测量失败");
                return false;
            }
            if (MeasureErrorCount> 0)
            {
                addLog("第" + MeasureErrorCount + "次重试", "#E6A23C");
            }
            if (!TestSnh30())
            {
                MeasureErrorCount++;
                Thread.Sleep(500);
                return MeasureSNH(token, jobId);
            }
            else
            {
                MeasureResult result = null;
                // Measures with UV on and both specular modes in one call.
                if (spectrophotometer.Measure(out result, UVFlag.On, SpecularComponent.SCIAndSCE) == ErrorCode.Success)
                {
                    if (result == null
                        || result.sci == null
                        || result.sce == null)
                    {
                        addLog("测色数据不完整，请在仪器上把含光方式设为SCI+SCE", "#F00");
                        UploadErrorInfo(token, "测色数据不完整");
                        return false;
                    }
                    // Lab values are computed locally from each spectrum for D65 and the 2-degree
                    // observer, and the raw reflectances are copied into lists next to them.
                    var sci = Spectrophotometer.CalculateCIELab(result.sci, ThreeNH.StandardIlluminant.D65, ThreeNH.StandardObserver.Degree2);
                    var sce = Spectrophotometer.CalculateCIELab(result.sce, ThreeNH.StandardIlluminant.D65, ThreeNH.StandardObserver.Degree2);
                    List<double> sciRef = new List<double>();
                    List<double> sceRef = new List<double>();
                    ImTools.ArrayTools.ForEach(result.sci.reflectances, (reflectance) =>
                    {
                        sciRef.Add(reflectance);
                    });
                    ArrayTools.ForEach(result.sce.reflectances, (reflectance) =>
                    {
                        sceRef.Add(reflectance);
                    });

                    var sciData_struct = new
                    {
                        LAB = sci,
                        spectralData = sciRef
                    };
                    var sceData_struct = new
                    {
                        LAB = sce,
                        spectralData = sceRef
                    };

                    // Unlike the ST and YS60 bodies, this one has no deviceInformation. It nests
                    // LAB and spectralData under sciData and sceData.
                    var labData = JsonConvert.SerializeObject(new
                    {
                        deviceType = SelectedDeviceType,
                        sciData = sciData_struct,
                        sceData = sceData_struct,
                        jobId = jobId
                    }, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
                    MeasureErrorCount = 0;
                    // Uploads while RunJob still holds sdkLock.
                    uploadDataBySNH(labData, token);
                    return true;
                }
                else {
                    MeasureErrorCount++;
                    return MeasureSNH(token, jobId);
                }
            }
        }

        /// <summary>
        /// snhYS60Handle 色差仪器测试
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public bool snhYS60Handle(string token)
        {
            // Created once and kept open across jobs; it is opened only when it reports not open.
            if (ys60Instrument == null) ys60Instrument = new BtsComm.Instrument();
            if (!ys60Instrument.IsOpen)
            {
                BtsComm.ErrorCode ec = ys60Instrument.Open();
                if (ec == BtsComm.ErrorCode.NoError)
                {
                    addLog("连接设备成功", "Green");
                }
                else
                {
                    addLog("设备未连接" + ec, "#F00");
                    UploadErrorInfo(token, "设备未连接");
                    return false;
                }
            }
            // This local BtsComm.DeviceInfo hides the TsComm field of the same name, which stays
            // unchanged. Only deviceInformation is updated.
            BtsComm.DeviceInfo deviceInfo;
            BtsComm.ErrorCode e =  ys60Instrument.GetDeviceInfo(out deviceInfo);
            if(e != BtsComm.ErrorCode.NoError)
            {
                addLog("获取设备信息错误" + e, "#F00");
                UploadErrorInfo(token, "获取设备信息错误");
                return false;
            }
            this.deviceInformation = JsonConvert.SerializeObject(deviceInfo, 
                new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
            string jobId = GetJobId();
            // Device info is read on every job, and a failure to read it ends the job before any
            // measurement.
            MeasureErrorCount = 0;
            return MeasureSnhYS60(token, jobId);
        }

        private bool MeasureSnhYS60(string token, string jobId)
        {
            // Same three-attempt schedule as the ST loop: count 1 closes and reopens before the
            // second attempt, and count 3 gives up. The reopen happens only while the instrument
            // reports open.
            if(MeasureErrorCount == 1)
            {
                if (ys60Instrument.IsOpen)
                {
                    ys60Instrument.Close();
                    BtsComm.ErrorCode ec = ys60Instrument.Open();
                    if (ec != BtsComm.ErrorCode.NoError)
                    {
                        addLog("设备未连接" + ec, "#F00");
                        UploadErrorInfo(token, "设备未连接");
                        return false;
                    }
                }
            }
            if (MeasureErrorCount == 3)
            {
                addLog("测量失败", "#F00");
                UploadErrorInfo(token, "测量失败");
                return false;
            }
            StandardRecord record;
            // A failed measurement retries at once by recursion.
            if (ys60Instrument.MeasureStandard(out record) != BtsComm.ErrorCode.NoError)
            {
                MeasureErrorCount++;
                return MeasureSnhYS60(token, jobId);
            }
            string deviceType = SelectedDeviceType;
            var labData = JsonConvert.SerializeObject(new
            {
                deviceInformation = deviceInformation,
                deviceType = deviceType,
                sci = record.Sci,
                sce = record.Sce,
                jobId = jobId
            }, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
            MeasureErrorCount = 0;
            uploadDataBySNH(labData, token);
            return true;
        }

        /// <summary>
        /// topazerHandle 爱色丽设备测试
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public bool topazerHandle(string token)
        {
            // A new Topazer is created for every job. Once connected, every way out of the job
            // (upload, timeout, refused job, empty result) disconnects it, as does
            // CloseAllInstrumentsLocked.
            this.topazer = new Topazer();
            // Connect returns a uint that is compared with Answer.OK.
            uint ret = this.topazer.Connect();
            if ((uint)Answer.OK != ret)
            {
                addLog("设备未连接", "#F00");
                UploadErrorInfo(token, "设备未连接");
                return false;
            }

            addLog("连接设备成功", "Green");


            // The SerialNumber shown in the UI comes from this device info; it becomes null when
            // none is returned.
            Utils.DeviceInfo deviceInfo = this.topazer.GetDeviceInfo();
            this.SerialNumber = deviceInfo?.SerialNumber;
            this.IsConnect = true;
            string jobId = GetJobId();
            // AddJob gets the job id for both arguments. False is reported as the device already
            // measuring, and the device is disconnected.
            if (!this.topazer.AddJob(jobId, jobId))
            {
                addLog("设备已在测色中，请先在设备上退出测色", "#F00");
                UploadErrorInfo(token, "设备已在测色中，请先在设备上退出测色");
                this.topazer.DisConnect();
                return false;
            }
            // The user measures on the instrument after this, and the loop below waits until the
            // device leaves measure mode.
            this.topazer.Device.startMeasureMode(jobId);

            bool isInMeasureMode = true;
            addLog("请在色差仪上测色","#E6A23C");
            // Polls every 3 seconds for up to two minutes. The first check comes after the first
            // sleep, and the deadline is tested after each poll.
            DateTime twoMinutesLater = DateTime.Now.AddMinutes(2);
            do
            {
                System.Threading.Thread.Sleep(3000);
                topazer.Device.isInMeasureMode(ref isInMeasureMode);
                // 时间已经大于两分钟 结束进程
                if (DateTime.Now > twoMinutesLater)
                {
                    addLog("等待测色超时", "#F00");
                    UploadErrorInfo(token, "等待测色超时");
                    this.topazer.DeleteJob(jobId);
                    this.topazer.DisConnect();
                    return false;
                }
            } while (isInMeasureMode);
            List<MeasurementItem> measurementItems = this.topazer.GetJobResult(jobId, "MaXX", 1);
            // An empty result is a failure: nothing is uploaded, and the job is deleted and the
            // device disconnected as on the timeout path.
            if (measurementItems != null && measurementItems.Count > 0)
            {
                addLog("等待上传数据", "#E6A23C");
                this.ErrorCount = 0;
                var labData = JsonConvert.SerializeObject(new
                {
                    deviceType = SelectedDeviceType,
                    jobId = jobId,
                    measurementValue = measurementItems[0]
                }, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
                System.Console.WriteLine(labData);
                // UploadData takes over the device: it deletes the job and disconnects on each
                // final outcome. This method returns true whatever the upload result.
                UploadData(labData, jobId, token);
            }
            else
            {
                addLog("未读取到测色数据", "#F00");
                UploadErrorInfo(token, "未读取到测色数据");
                this.topazer.DeleteJob(jobId);
                this.topazer.DisConnect();
                return false;
            }
            return true;
        }

        public bool handleCM23d(string token)
        {
            // The SDK singleton is fetched on the first CM-23d job and kept.
            if (this.sdk == null)
            {
                this.sdk = ColorManagementMISDK.GetInstance();
            }
            ReturnMessage rm = new ReturnMessage();
            string mndPort = ConfigurationManager.AppSettings["MndPort"];
            // A configured MndPort limits the job to that one port and reports any error. Without
            // it, ports 0 to 99 are tried in order. int.Parse throws on a non-numeric setting, and
            // RunJob catches and logs it.
            if (mndPort != null && !mndPort.Equals(""))
            {
                int port = int.Parse(mndPort);
                string err = ConnectByPort(port, token, rm, false);
                if (err == null || err.Equals("")) return true;
                addLog(err, "#F00");
                UploadErrorInfo(token, err);
                return false;
            }
            for (int port = 0; port < 100; port++)
            {
                // The not-connected text that ConnectByPort returns when Connect fails lets the
                // scan move on. Any other error means an instrument answered but failed, so the
                // scan stops and reports it. If all 100 ports fail, false is returned with nothing
                // logged or uploaded.
                string err = ConnectByPort(port, token, rm, true);
                if (err == null || err.Equals("")) return true;
                if (!err.Equals("设备未连接"))
                {
                    addLog(err, "#F00");
                    UploadErrorInfo(token, err);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns an empty string on success and an error message otherwise. Each failure after a
        /// successful Connect disconnects the port before returning.
        /// </summary>
        private string ConnectByPort(int in_com, string token, ReturnMessage rm, bool printPort)
        {
            ReturnMessage ret = this.sdk.Connect(in_com);
            if (!ret.IsNormalCode())
            {
                System.Console.WriteLine("Error:{0:d} Connect", ret.errorCode);
                if (printPort) addLog("端口" + in_com + "不是仪器端口", "#F00");
                return "设备未连接";
            }
            // Recorded right after Connect, so CloseAllInstrumentsLocked can disconnect this port
            // if a brand change or shutdown closes instruments.
            this.mndConnectedPort = in_com;
            if (printPort) addLog("仪器端口为：" + in_com, "Green");
            InstrumentInfoEx instrumentInfoEx;
            ret = this.sdk.GetInstrumentInfo(out instrumentInfoEx, in_com);
            if (!ret.IsNormalCode())
            {
                System.Console.WriteLine("Error:{0:d} GetInstrumentInfo Ex", ret.errorCode);
                this.sdk.DisConnect(in_com);
                return "获取设备信息错误";
            }
            // Only the three model names listed are accepted; any other instrument is disconnected
            // and reported as unsupported.
            if (instrumentInfoEx.Name != "CM-26d" && instrumentInfoEx.Name != "CM-25d" && instrumentInfoEx.Name != "CM-23d")
            {
                System.Console.WriteLine("Unsppoted instrument");
                this.sdk.DisConnect(in_com);
                return "不支持的设备";
            }
            // The mode is set to SCI, with both SCI and SCE reported, matching what the other
            // brands send.
            ret = this.sdk.SetMeasurementMode(MeasCondMode.SCI, in_com);
            if (!ret.IsNormalCode())
            {
                System.Console.WriteLine("Error:{0:d} SetMeasurementMode", ret.errorCode);
                this.sdk.DisConnect(in_com);
                return "设置测色模式错误";
            }
            ret = this.sdk.SetSpecularComponent(MeasCondScie.SCI_SCE_Both, in_com);
            if (!ret.IsNormalCode())
            {
                System.Console.WriteLine("Error:{0:d} SetSpecularComponent", ret.errorCode);
                this.sdk.DisConnect(in_com);
                return "设置镜面模式错误";
            }
            bool calibrated = false;
            int count = 0;
            CalStatus cal = default(CalStatus);
            // Each pass reads the status and runs the calibration it asks for, then reads again; a
            // status not listed counts as calibrated. The eleventh pass gives up, so there are at
            // most ten status reads.
            do
            {
                if ((++count) > 10)
                {
                    this.sdk.DisConnect(in_com);
                    return "校准未完成，请先在仪器上完成校准";
                }
                ret = this.sdk.GetCalibrationStatus(ref cal, in_com);
                if (!ret.IsNormalCode())
                {
                    System.Console.WriteLine("Error:{0:d} GetCalibrationStatus", ret.errorCode);
                    this.sdk.DisConnect(in_com);
                    return "获取校准状态错误";
                }
                switch (cal)
                {
                    case CalStatus.NotPerformed:
                        ret = this.sdk.PerformZeroCalibration(in_com);
                        if (!ret.IsNormalCode())
                        {
                            System.Console.WriteLine("Error:{0:d} PerformZeroCalibration", ret.errorCode);
                            this.sdk.DisConnect(in_com);
                            return "请校准(包含零位校准)";
                        }
                        break;
                    case CalStatus.ReplacedWhiteTable:
                        ret = this.sdk.PerformWhiteCalibration(in_com);
                        if (!ret.IsNormalCode())
                        {
                            System.Console.WriteLine("Error:{0:d} PerformWhiteCalibration", ret.errorCode);
                            this.sdk.DisConnect(in_com);
                            return "请校准(零位校准除外)";
                        }
                        break;
                    case CalStatus.UserSingleCalibration:
                        ret = this.sdk.PerformUserCalibration(in_com);
                        if (!ret.IsNormalCode())
                        {
                            System.Console.WriteLine("Error:{0:d} PerformUserCalibration", ret.errorCode);
                            this.sdk.DisConnect(in_com);
                            return "请执行用户校准";
                        }
                        break;
                    default:
                        calibrated = true;
                        break;
                }
            } while (!calibrated);
            ret = this.sdk.PerformMeasurement(in_com);
            if (!ret.IsNormalCode())
            {
                System.Console.WriteLine("Error:{0:d} PerformMeasurement", ret.errorCode);
                this.sdk.DisConnect(in_com);
                return "执行测量失败";
            }
            MeasStatus status = default(MeasStatus);
            // After starting the measurement, polls every 100 ms until the status is NoMeas and
            // gives up after 30 seconds.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (true)
            {
                ret = this.sdk.PollingMeasurement(ref status, in_com);
                if (!ret.IsNormalCode())
                {
                    System.Console.WriteLine("Error:{0:d} PollingMeasurement", ret.errorCode);
                    this.sdk.DisConnect(in_com);
                    return "轮询测量失败";
                }
                if (status == MeasStatus.NoMeas) break;
                if (DateTime.Now > end)
                {
                    this.sdk.DisConnect(in_com);
                    return "测量超时";
                }
                System.Threading.Thread.Sleep(100);
            }

            // Only the SCI and SCE data types are mapped; other types in the results are skipped.
            Dictionary<MeasDataType, string> type_map = new Dictionary<MeasDataType, string>
            {
                { MeasDataType.SCI, "SCI" },
                { MeasDataType.SCE, "SCE" }
            };
            MeasDataColor data = new MeasDataColor
            {
                color = Konicaminolta.ColorSpace.L_a_b
            };
            // The first read fetches Lab values. A type missing from the result leaves its Lab at
            // (0, 0, 0).
            ret = this.sdk.ReadAllLatestData(data, in_com);
            (double, double, double) sceLab = (0, 0, 0);
            (double, double, double) sciLab = (0, 0, 0);
            if (ret.IsNormalCode())
            {
                foreach (var item in data.data)
                {
                    if (type_map.ContainsKey(item.Key))
                    {
                        if (type_map[item.Key] == "SCI")
                        {
                            sciLab = (item.Value[0], item.Value[1], item.Value[2]);
                        }
                        else if (type_map[item.Key] == "SCE")
                        {
                            sceLab = (item.Value[0], item.Value[1], item.Value[2]);
                        }
                        System.Console.WriteLine("{3} L*:{0,6:f2} a*:{1,6:f2} b*:{2,6:f2}", item.Value[0], item.Value[1], item.Value[2], type_map[item.Key]);
                    }
                }
            }
            else
            {
                System.Console.WriteLine("Error:{0:d} ReadAllLatestData Color", ret.errorCode);
                this.sdk.DisConnect(in_com);
                return "读取最新数据失败";
            }
            Dictionary<MeasDataType, List<double>> dict = new Dictionary<MeasDataType, List<double>>();
            // The second read fetches spectral values per type. An empty dictionary is treated as
            // a failed read.
            ret = this.sdk.ReadAllLatestData(ref dict, in_com);
            if (ret.IsNormalCode())
            {
                if(dict.Count != 0)
                {
                    List<double> sci_val = new List<double>();
                    List<double> sce_val = new List<double>();
                    int wavelength = instrumentInfoEx.WaveLengthStart;
                    // Number of wavelength steps in the instrument's range, e.g. start 400, end
                    // 700 and pitch 10 give (700 - 400) / 10 + 1 = 31 values per type.
                    int stepCount = (instrumentInfoEx.WaveLengthEnd - instrumentInfoEx.WaveLengthStart) / instrumentInfoEx.WaveLengthPitch + 1;
                    for (int step = 0; step < stepCount; step++)
                    {
                        System.Console.Write("{0:d3}: ", wavelength);
                        foreach (MeasDataType type in dict.Keys)
                        {
                            if (type_map.ContainsKey(type))
                            {
                                if (type_map[type] == "SCI")
                                {
                                    // Values are divided by 100 before upload, e.g. 45.3 becomes
                                    // 0.453. Each list is indexed by step, so it needs at least
                                    // stepCount entries.
                                    sci_val.Add(dict[type][step] / 100);
                                }
                                else if (type_map[type] == "SCE")
                                {
                                    sce_val.Add(dict[type][step] / 100);
                                }
                                System.Console.Write("{0,6:f2}, ", dict[type][step]);
                            }

                        }
                        System.Console.Write('\n');
                        wavelength += instrumentInfoEx.WaveLengthPitch;
                    }


                    var sciData_struct = new
                    {
                        LAB = sciLab,
                        spectralData = sci_val
                    };
                    var sceData_struct = new
                    {
                        LAB = sceLab,
                        spectralData = sce_val
                    };
                    string deviceType = SelectedDeviceType;
                    // The job id is made here, after the measurement; the other brands make it
                    // before measuring.
                    string jobId = GetJobId();
                    var uploadBody = new
                    {
                        deviceType = deviceType,
                        sciData = sciData_struct,
                        sceData = sceData_struct,
                        jobId = jobId
                    };
                    addLog("等待上传数据", "#E6A23C");
                    this.ErrorCount = 0;

                    var labData = JsonConvert.SerializeObject(uploadBody, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
                    System.Console.WriteLine(labData);
                    // Uploads before disconnecting, still inside sdkLock held by RunJob. The
                    // success result does not depend on the upload.
                    uploadDataBySNH(labData, token);
                    this.sdk.DisConnect(in_com);
                    mndConnectedPort = null;
                    return "";
                }
                this.sdk.DisConnect(in_com);
                mndConnectedPort = null;
                return "读取最新数据失败";
            }
            this.sdk.DisConnect(in_com);
            System.Console.WriteLine("Error:{0:d} ReadAllLatestData Spec", ret.errorCode);
            return "读取最新数据失败";
        }

        /// <summary>
        /// 读取数据失败上传失败原因（带重试）
        /// </summary>
        private void UploadErrorInfo(string token, string error) {
            // Stops silently once the counter reaches UploadMaxRetry, and does nothing without a
            // token.
            if (this.UploadErrorInfoErrorCount >= UploadMaxRetry) return;
            if (string.IsNullOrWhiteSpace(token)) return;
            // The error report body holds success false and the message, and goes through the same
            // Syncer call as measurement data.
            var labData = JsonConvert.SerializeObject(new
            {
                success = false,
                message = error
            }, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
            SyncResult result = Syncer.SyncProductInfoByDevice(labData, token);
            // Success resets the counter, and a retryable failure waits 500 ms and recurses. A
            // non-retryable failure stops without logging.
            if (result.Ok) {
                this.UploadErrorInfoErrorCount = 0;
            } else if (result.Retryable) {
                this.UploadErrorInfoErrorCount++;
                Thread.Sleep(500);
                UploadErrorInfo(token, error);
            }
        }

        public void uploadDataBySNH(string labData, string token)
        {
            // At most five sync attempts, because ErrorCount is checked first: the sixth call only
            // logs the give-up message. A non-retryable failure stops at once.
            if (this.ErrorCount >= UploadMaxRetry)
            {
                addLog("数据上传失败，已重试 " + UploadMaxRetry + " 次，请重新在网页上点测色", "#F00");
                return;
            }
            SyncResult result = Syncer.SyncProductInfoByDevice(labData, token);
            if (result.Ok)
            {
                addLog("数据上传成功，请返回浏览器", "Green");
                return;
            }
            if (!result.Retryable)
            {
                addLog("数据上传失败：" + result.Error + "，请重新在网页上点测色", "#F00");
                return;
            }
            this.ErrorCount++;
            addLog("数据上传失败（" + result.Error + "），重试中...", "#F00");
            Thread.Sleep(500);
            uploadDataBySNH(labData, token);
        }

        /// <summary>
        /// 启动本地服务，让网页同时具备两条测色通道。
        /// </summary>
        public bool BindLocalBridge(int port)
        {
            // Holds sdkLock because it creates the bridge and opens the ST instrument.
            lock (sdkLock)
            {
                if (disposed) return false;
                // The bridge and the push handler are set up once. A later call after a failed
                // Bind only retries Bind, so the handler is not subscribed twice.
                if (bridge == null)
                {
                    bridge = new LocalBridge();
                    bridge.Log = addLog;
                    bridge.OnMeasureRequested = MeasureForBridge;
                    bridge.OnHealthRequested = HealthForBridge;
                    // The bridge's AllowedOrigin is built from the Agreement and Url settings, the
                    // same way login builds its page address.
                    bridge.AllowedOrigin = ConfigurationManager.AppSettings["Agreement"] + "://" + ConfigurationManager.AppSettings["Url"];
                    instrument.MeasurementResultReceived += OnInstrumentPush;
                }
                if (!bridge.Bind(port)) return false;

                // 启动时就把设备打开，用户点设备上的测量键才来得及收到
                if (!instrument.IsOpen)
                {
                    TsComm.ErrorCode rc = OpenTsInstrument();
                    if (rc != TsComm.ErrorCode.Success)
                    {
                        addLog("设备未连接" + rc, "#F00");
                        // Returns true even when the instrument cannot be opened, because the
                        // bridge itself is bound.
                        return true;
                    }
                    addLog("连接设备成功", "Green");
                    IsConnect = true;
                }
                DeviceInfo info;
                // Device info is read only when none is known yet.
                if (deviceInfo == null && instrument.GetDeviceInfo(out info) == TsComm.ErrorCode.Success)
                    deviceInfo = info;
                return true;
            }
        }

        /// <summary>
        /// 仪器按了设备上的测量键（推送）
        /// </summary>
        private void OnInstrumentPush(TsComm.Record record)
        {
            // Exceptions while handling a pushed record are swallowed, so none reaches the
            // instrument event that raised it.
            try
            {
                OnInstrumentPushCore(record);
            }
            catch (Exception) { }
        }

        private void OnInstrumentPushCore(TsComm.Record record)
        {
            if (record == null || record.Sci == null || record.Sce == null)
            {
                addLog("仪器按键测量的数据不完整，已忽略（请把含光方式设为SCI+SCE）", "#F00");
                return;
            }
            addLog("仪器按键测量，已推送给网页", "Green");
            // A complete record is broadcast as an 'instrument-push' message; with no bridge, it
            // is only logged.
            if (bridge != null) bridge.Broadcast(BridgeJson(record, "instrument-push"));
        }

        /// <summary>
        /// 网页请求测色一次
        /// </summary>
        private string MeasureForBridge()
        {
            // Returns JSON text to the bridge. During a job it answers 'busy' immediately instead
            // of waiting.
            lock (jobLock)
            {
                if (isJobRunning) return "{\"type\":\"error\",\"error\":\"busy\"}";
                isJobRunning = true;
            }
            try
            {
                TsComm.StandardRecord record;
                TsComm.ErrorCode rc;
                // Only the measure call and the storage cleanup hold sdkLock. A full store frees
                // one record, but this request still fails with DeviceStorageFull.
                lock (sdkLock)
                {
                    rc = instrument.MeasureStandard(out record);
                    if (rc == TsComm.ErrorCode.DeviceStorageFull) FreeOldestStandard();
                }
                if (rc != TsComm.ErrorCode.Success)
                {
                    addLog("网页直连测色失败：" + rc, "#F00");
                    // The error code name is written straight into the JSON string.
                    return "{\"type\":\"error\",\"error\":\"" + rc.ToString() + "\"}";
                }
                if (record.Sci == null || record.Sce == null)
                {
                    addLog("网页直连测色数据不完整（请把含光方式设为SCI+SCE）", "#F00");
                    return "{\"type\":\"error\",\"error\":\"incomplete\"}";
                }
                addLog("网页直连测色完成，已回传网页（不经服务器）", "Green");
                // The result is returned to the page only; Syncer is not called on this path.
                return BridgeJson(record, "measure-response");
            }
            finally
            {
                lock (jobLock)
                {
                    isJobRunning = false;
                }
                Task.Run(() =>
                {
                    try { RefreshConnection(); }
                    catch (Exception) { }
                });
            }
        }

        /// <summary>
        /// 健康探测：不碰串口，靠缓存的状态和deviceInfo
        /// </summary>
        private string HealthForBridge()
        {
            // Never waits for the instrument. If sdkLock is free at this moment, the live IsOpen
            // is read and cached; otherwise the cached lastKnownOpen is reported.
            bool lockFree = Monitor.TryEnter(sdkLock, 0);
            bool open = lastKnownOpen;
            try
            {
                if (lockFree)
                {
                    open = instrument.IsOpen;
                    lastKnownOpen = open;
                }
            }
            finally
            {
                if (lockFree) Monitor.Exit(sdkLock);
            }
            // busy is true when the lock was held elsewhere or a job is running. device is the
            // last known deviceInfo and may be null.
            return JsonConvert.SerializeObject(new
            {
                bridge = true,
                version = Application.ResourceAssembly.GetName().Version.ToString(),
                connected = open,
                busy = !lockFree || isJobRunning,
                device = deviceInfo
            }, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
        }

        /// <summary>
        /// 三刺激值要拿来做比对网页算不出来的，所以一起带上
        /// </summary>
        private static object BridgeColor(TsComm.ColorData c)
        {
            // Each value is rounded to 4 decimals, e.g. 52.123456 becomes 52.1235. Null colour
            // data gives null, and missing spectral data gives a null array.
            if (c == null) return null;
            double[] sd = null;
            if (c.SpectralData != null)
            {
                sd = new double[c.SpectralData.Length];
                for (int i = 0; i < sd.Length; i++) sd[i] = Math.Round(c.SpectralData[i], 4);
            }
            return new
            {
                L = Math.Round(c.L, 4),
                a = Math.Round(c.a, 4),
                b = Math.Round(c.b, 4),
                X = Math.Round(c.X, 4),
                Y = Math.Round(c.Y, 4),
                Z = Math.Round(c.Z, 4),
                spectralData = sd
            };
        }

        private string BridgeJson(TsComm.Record record, string type)
        {
            // kind is 'standard' for a StandardRecord and 'trial' for any other record. time is
            // the local time when the JSON is built.
            return JsonConvert.SerializeObject(new
            {
                type = type,
                kind = (record is TsComm.StandardRecord) ? "standard" : "trial",
                time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                device = deviceInfo,
                sci = BridgeColor(record.Sci),
                sce = BridgeColor(record.Sce)
            }, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
        }

        /// <summary>
        /// 程序退出时确保蓝牙口被释放
        /// </summary>
        public void disconnect()
        {
            bool busy;
            // When a job is running, sdkLock is not requested at all; otherwise this waits up to 3
            // seconds for it.
            lock (jobLock) { busy = isJobRunning; }
            // 测色中不抢sdkLock，避免测完上传完成的连接被强行抢断
            bool gotLock = !busy && Monitor.TryEnter(sdkLock, TimeSpan.FromSeconds(3));
            // Set before anything is closed, so refreshes and BindLocalBridge stop even when the
            // lock was not obtained.
            disposed = true;
            try
            {
                // The bridge is stopped whether or not the lock was obtained.
                try { if (bridge != null) { bridge.Stop(); bridge = null; } }
                catch { }
                // Without the lock the instruments are left untouched; only the flags and the
                // bridge are handled.
                if (!gotLock) return;
                try { if (instrumentField != null) instrumentField.MeasurementResultReceived -= OnInstrumentPush; }
                catch { }
                CloseAllInstrumentsLocked();
            }
            finally
            {
                if (gotLock) Monitor.Exit(sdkLock);
            }
            // IsConnect is cleared on every path that reaches here.
            IsConnect = false;
        }

        /// <summary>
        /// 关闭所有已打开的仪器实例
        /// </summary>
        private void CloseAllInstrumentsLocked()
        {
            // Each close is wrapped on its own, so one SDK throwing does not keep the others open.
            // Callers hold sdkLock.
            try { if (instrumentField != null && instrumentField.IsOpen) instrumentField.Close(); lastKnownOpen = false; }
            catch { }
            try { if (ys60Instrument != null && ys60Instrument.IsOpen) ys60Instrument.Close(); } catch { }
            try { if (spectrophotometer != null) spectrophotometer.Close(); } catch { }
            try { if (topazer != null) topazer.DisConnect(); } catch { }
            try
            {
                // Only the port recorded by ConnectByPort is disconnected, and the record is then
                // cleared.
                if (sdk != null && mndConnectedPort.HasValue)
                {
                    sdk.DisConnect(mndConnectedPort.Value);
                    mndConnectedPort = null;
                }
            }
            catch { }
        }

        /// <param name="labData">上传的labData数据</param>
        /// <param name="jobId">上传爱色丽的jobId</param>
        /// <param name="token">token</param>
        private void UploadData(string labData, string jobId, string token)
        {
            // 上传次数等于5次 重试次数结束
            if (this.ErrorCount >= UploadMaxRetry)
            {
                // Same limits as uploadDataBySNH. In addition, each final outcome deletes the job
                // from the device and disconnects it.
                addLog("数据上传失败，已重试 " + UploadMaxRetry + " 次，请重新在网页上点测色", "#F00");
                this.topazer.DeleteJob(jobId);
                this.topazer.DisConnect();
                return;
            }
            SyncResult result = Syncer.SyncProductInfoByDevice(labData, token);
            if (result.Ok)
            {
                this.topazer.DeleteJob(jobId);
                this.topazer.DisConnect();
                addLog("数据上传成功，请返回浏览器", "Green");
                return;
            }
            if (!result.Retryable)
            {
                addLog("数据上传失败：" + result.Error + "，请重新在网页上点测色", "#F00");
                this.topazer.DeleteJob(jobId);
                this.topazer.DisConnect();
                return;
            }
            this.ErrorCount++;
            addLog("数据上传失败（" + result.Error + "），重试中...", "#F00");
            Thread.Sleep(500);
            UploadData(labData, jobId, token);
        }

        private string GetJobId()
        {
            DateTime now =DateTime.Now;
            // Digits are literal in a .NET custom format string, so a random number from 100 to
            // 998 follows the 12 timestamp digits, e.g. yyMMddHHmmss472 ends in 472.
            string format ="yyMMddHHmmss" + new Random().Next(100, 999);
            return now.ToString(format);
        }

        private List<int> getDivisibleByTen(int start, int end)
        {
            List<int> rets = new List<int>();
            // Returns start, start + 10 and so on, while the value stays at or below end, e.g.
            // (400, 700) gives 31 values. A start above end gives an empty list.
            for (int i = start; i <= end; i += 10)
            {
                rets.Add(i);
            }
            return rets;
        }
        private void addLog(string text, string color)
        {
            try
            {
                // Posts the insert to the UI dispatcher so any thread can log. The timestamp is
                // taken when the dispatcher runs it, and without an application or dispatcher the
                // entry is dropped.
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    // Inserting at index 0 puts the newest line first.
                    LogList.Insert(0, new Log
                    {
                        Time = DateTime.Now.ToString("yy-MM-dd HH:mm:ss"),
                        Text = text,
                        Color = color
                    });
                }));
            }
            catch (Exception) { }
        }
    }
}
