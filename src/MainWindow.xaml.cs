using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Management;
using System.Threading;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Timers;
using mibelia.ViewModels;
using mibelia.LogBase;
using Timer = System.Timers.Timer;


namespace mibelia
{
	/// <summary>
	/// Interaktionslogik für MainWindow.xaml
	/// MainWindow is the presentation and maintaining - 
	/// it shal be declared as ***main window*** in the App.Xaml file 
	/// and will be called upon startup
	/// It creates the MIBELIA communication object
	/// - and then starts the following control windows.
	/// The MainViewmodel is the controlling part of the main window
	/// It is also initialized to be active upon startup.
	/// </summary>
	public partial class MainWindow : Window
	{
		// ##### class member variables and subclasses #####

		/// <summary>
		/// This is a reference to the general MIBELIA configuration parameters included in the .cfg file
		/// </summary>
		private MIBELIAConfiguration mibeliaConfig;

		/// <summary>
		/// This is a reference to a MIBELIAToAVR  object that controls the Serial/TCP port from/to the AVR controller
		/// </summary>
		private MIBELIAToAVR mibeliaToAVR;

		/// <summary>
		/// This is a reference to a MIBELIAToSanyo object that controls the Serial/TCP port 
		/// from/to the ProPresenter or equivalent program that sends the technical presentation control codes.
		/// </summary>
		private MIBELIAToSanyo mibeliaToSanyo;

		/// <summary>
		/// This is a reference to a MIBELIAToSeemile object that controls the Serial/TCP port 
		/// from/to the ProPresenter or equivalent program that sends the technical presentation control codes.
		/// </summary>
		private MIBELIAToSeemile mibeliaToSeemile;
		/// <summary>
		/// This is a reference to a MIBELIAToViewsonic object that controls the Serial/TCP port 
		/// from/to the ProPresenter or equivalent program that sends the technical presentation control codes.
		/// </summary>
		private MIBELIAToViewsonic mibeliaToViewsonic;

		/// <summary>
		/// This is a reference to a MIBELIAToBenq object that controls the Serial/TCP port
		/// from/to the ProPresenter or equivalent program that sends the technical 
		/// presentation control codes.
		/// </summary>
		private MIBELIAToBenq mibeliaToBenq;

		/// <summary>
		/// This is a reference to a MIBELIASerialPortManager object that controls the serial port devices
		/// and the Sanyo IP beamers, which are both autodetected in the LAN.
		/// </summary>
		private MIBELIASerialPortManager serialPortManager;

		/// <summary>
		/// This is a reference to a MIBELIASnakeServer object that controls the special OSC port
		/// from/to the Snake application, that sends viebox.rgb image data.
		/// </summary>
		private MIBELIASnakeServer mibeliaSnakeServer;

		/// <summary>
		/// This is a flag that sets mode when booting the system. If the bool is true the projectors
		/// are started by an automatic sequence
		/// </summary>
		private static bool powerONMode;

		/// <summary>
		/// This is a the timer object that starts the wallcontrol after last booting
		/// </summary>
		private Timer initTimer;

		/// <summary>
		/// This is a the timer object that starts the wallcontrol after last booting
		/// </summary>
		private Timer powerONTimer;

		/// <summary>
		/// This is a the windows state, that is compared to find out, 
		/// if the wallcontrol shall change to realtive showing or hiding
		/// </summary>
		private WindowState lastWindowState;

		/// <summary>
		/// This mainLogger, has a global life time within the application
		/// </summary>
		public Logger mainLogger;

		/// <summary>
		/// This mainLogger, has a global life time within the application
		/// </summary>
		public Logger LoggerProperty
		{
			get {return mainLogger;}
		}

		/// <summary>
		/// Aspect Ratio of window in float
		/// </summary>
		private double aspect = 1.4285f;

		// ##### methods #####

		/// <summary>
		/// This is the main Wallcontrol window constructor, it ...
		/// - springs the next mask
		/// </summary>
		public MainWindow()
		{
			// Field initializers run before the constructor body, so mainViewModel already exists
			// here and its logger can be taken before InitializeComponent builds the XAML tree.
			DataContext = mainViewModel;
			mainLogger = mainViewModel.logger;

			InitializeComponent();

			// work on the parameter set from the command line
			string[] args = Environment.GetCommandLineArgs();

			// here we look for the ...
			for (int i = 0; i < args.Length; i++)
			{
				// ... POWER ON - switch that allows the VRWall to start the PreMaster SignalGenerator ...
				if (args[i] == "/VRWall_ON") powerONMode = true;

				// ... the minimized application start switch
				if (args[i] == "/Minimized") WindowState = WindowState.Minimized;
			}

			// start a simple timer to give the wall control a good start
			initTimer = new Timer(100.0);
			// Elapsed of System.Timers.Timer fires on a thread-pool thread, not the UI thread, so
			// everything in initTimerTick that touches WPF objects must go through the Dispatcher.
			initTimer.Elapsed += initTimerTick;
			// AutoReset false makes this a one-shot timer; setting Enabled already starts it, so
			// the extra Start call only starts the same single run.
			initTimer.AutoReset = false;
			initTimer.Enabled = true;
			initTimer.Start();
	   }

		/// <summary>
		/// Destructor of MainWindow; just a placeholder
		/// </summary>
		~MainWindow()
		{
		}

		/// <summary>
		/// These view models are created as field initializers, so they exist before the
		/// constructor runs; the menu buttons swap DataContext between these same instances, so
		/// each view keeps its state across switches.
		/// </summary>
		public MainViewModel mainViewModel = new MainViewModel();
		public CommandViewModel commandViewModel = new CommandViewModel();
		public AVRViewModel avrViewModel = new AVRViewModel();
		public SnakeViewModel snakeViewModel = new SnakeViewModel();
		public SerialManagerViewModel serialManagerViewModel = new SerialManagerViewModel();
		public DirectWallControlViewModel directWallControlViewModel = new DirectWallControlViewModel();
		public DirectWallControlViewModel_Viewsonic directWallControlViewModel_Viewsonic = new DirectWallControlViewModel_Viewsonic();
		public DirectWallControlViewModel_Benq directWallControlViewModel_Benq = new DirectWallControlViewModel_Benq();

		/// <summary>
		/// Runs once, about 100 ms after construction, on a pool thread. It loads the
		/// configuration, creates the communication objects for the configured method, wires them
		/// into the view models, and then either starts the proxy server or arms the power-on
		/// timer.
		/// </summary>
		private void initTimerTick(object source, ElapsedEventArgs e)
		{
			// a gun timer should only run ONCE and then needs to be STOPPED!!
			initTimer.Stop();

			// let the FIRST BUTTON (main) fire when the app is started ...
			ButtonMain.Dispatcher.Invoke(() =>
			{
				// This runs inside Dispatcher.Invoke because the timer callback is not on the UI
				// thread; checking ButtonMain makes the main view the selected menu entry at
				// startup.
				ButtonMain.Focus();
				ButtonMain.IsChecked = true;
			});

			// > first we initialize the new, clean MIBELIA configuration object
			mibeliaConfig = new MIBELIAConfiguration("config.cfg", mainViewModel.logger);

			// > now ... BEFORE any stuff starts - we start the right COMMUNICATION OBJECTS ...
			switch (mibeliaConfig.CommunicationMethod)
			{
				// Method 1 has no branch in this switch and creates no communication object here;
				// it only shares the Sanyo wiring and server start in the later switches.
				case 0: // (de) means Serial Device connection - but this has been cut down to BUILTIN only
					serialPortManager = new MIBELIASerialPortManager(mibeliaConfig, serialManagerViewModel.logger);
					serialPortManager.SanyoChanged += this.SanyoListChanged;
					break;

				case 3: // Vivitek SERIAL communication method
					// The manager may already exist, so it is only created when null; this keeps a
					// single port manager shared by every serial event.
					if (serialPortManager == null) serialPortManager = new MIBELIASerialPortManager(mibeliaConfig, serialManagerViewModel.logger);
					serialPortManager.VivitekChanged += VivitekListChanged;
					break;

				case 4: // Seemile LAN communication method
					mainLogger.Info("Starting the commumication manager using the configured port(s): ", mibeliaConfig.BeamerSerialPorts);

					mibeliaToSeemile = new MIBELIAToSeemile(mibeliaConfig, commandViewModel.logger);

					if (mibeliaToSeemile != null) mainLogger.Info("Commumication manager is running.\n\n");
					else mainLogger.Error("Commumication manager startup FAILED!\n\n");
					break;

				case 5: // Seemile SERIAL communication method
					if (serialPortManager == null) serialPortManager = new MIBELIASerialPortManager(mibeliaConfig, serialManagerViewModel.logger);
					serialPortManager.SeemileChanged += this.SeemileListChanged;
					break;

				case 6: // Viewsonic SERIAL communication method
					serialPortManager = new MIBELIASerialPortManager(mibeliaConfig, serialManagerViewModel.logger);
					// handle a change in position and number of attached viewonic projector beamers
					serialPortManager.ViewsonicChanged += this.ViewsonicListChanged;
					break;

				case 2: // Sanyo/Panasonic/Canon LAN communication method
					mainLogger.Info("Starting the commumication manager using the configured IP address(es): ", mibeliaConfig.BeamerIPs);

					mibeliaToSanyo = new MIBELIAToSanyo(mibeliaConfig, commandViewModel.logger);

					if (mibeliaToSanyo != null) mainLogger.Info("Commumication manager is running.\n\n");
					else mainLogger.Error("Commumication manager startup FAILED!\n\n)");
					break;

				case 7: // Viewsonic LAN communication method
					mainLogger.Info("Starting the commumication manager using the configured IP address(es): ", mibeliaConfig.BeamerIPs);

					mibeliaToViewsonic = new MIBELIAToViewsonic(mibeliaConfig, commandViewModel.logger);

					if (mibeliaToViewsonic != null) mainLogger.Info("Commumication manager is running.\n\n");
					else mainLogger.Error("Commumication manager startup FAILED!\n\n)");
					break;

				case 9: // Benq LAN communication method
					mainLogger.Info("Starting the commumication manager using the configured IP address(es): ", mibeliaConfig.BeamerIPs);

					mibeliaToBenq = new MIBELIAToBenq(mibeliaConfig, commandViewModel.logger);

					if (mibeliaToBenq != null) mainLogger.Info("Commumication manager is running.\n\n");
					else mainLogger.Error("Commumication manager startup FAILED!\n\n)");
					break;
			}

			// this is the BuiltIn switch - which allows us to STILL build support for 
			// an externally connected Arduino via a RS232 port
			// in this case we need to work an additional selection on the AVRCommunicationMethod
			// This method only works with any method up to 2,  
			// UNLESS a custom local Arduino is attached
			if (mibeliaConfig.CommunicationMethod <= 2 && mibeliaConfig.LocalArduinoPort != 0 ||
				mibeliaConfig.CommunicationMethod == 7 && mibeliaConfig.LocalArduinoPort != 0)
			{
				// this is the HardWireAVR method (but must NOT be handled for all projectors!!)
				if (mibeliaConfig.AVRCommunicationMethod == 1)
				{
					// This block is only reached when a local Arduino port is set and the method
					// is 0 to 2 or 7; && binds tighter than ||, so each port check belongs to its
					// own method test.
					mainLogger.Info("Starting the AVR commumication manager using the configured port(s): ", mibeliaConfig.AVRPorts);
					mibeliaToAVR = new MIBELIAToAVR(mibeliaConfig, avrViewModel.logger);
					try
					{
						mibeliaToAVR.Connect();
					}
					catch (Exception ex)
					{
						// a configured port that cannot be opened must not stop the rest of the start
						mainLogger.Error($"AVR port startup FAILED! {ex.Message}\n\n");
					}
					if (mibeliaConfig != null) mainLogger.Info("AVR commumication manager is running.\n\n");
					else mainLogger.Error("AVR commumication manager startup FAILED!\n\n");
				}
				// AVR serial port scan method (not available for hard coded projectors!!)
				else
				{
					// AVR port scanning reuses the serial manager from the first switch when one
					// exists, so the AVR and projector ports are detected by the same manager.
					if (serialPortManager == null) serialPortManager = new MIBELIASerialPortManager(mibeliaConfig, serialManagerViewModel.logger);
					serialPortManager.AVRChanged += this.avrListChanged;
				}
			}

			// IMPORTANT: if any of the serial port communication methods has been
			// selected we go on and start the serial interface management
			if (serialPortManager != null)
			{
				mainLogger.Info("Starting the Serial Port Manager ... OK\n");

				// > now we are ready to REALLY DETECT SERIAL DEVICES
				mainLogger.Info("Detecting hardware serial ports ... \n\n");
				// Discovery runs only after every handler above is subscribed, so the change
				// events raised for the devices found now reach SanyoListChanged,
				// SeemileListChanged, ViewsonicListChanged or avrListChanged. Moving this earlier
				// would lose those first events.
				serialPortManager.DiscoverSerialDevices(); // doing so we don't need the callback for new devices ...
			}

			// only if the snake mode port is entered (NOT NULL)
			// we start the Snake server
			if (mibeliaConfig.SnakeServerPort != 0)
			{
				// > dann richten wir UDP/OSC Server ein, über den das RGB Bild von der EZ.Factory kommt ...
				mibeliaSnakeServer = new MIBELIASnakeServer();
				mibeliaSnakeServer.snakeViewModel = snakeViewModel;
				mainLogger.Info("Starting the Snake Server ... ");
				// The Snake server is only created when SnakeServerPort is non-zero; if
				// CreateServer fails, its timer is never started.
				if (mibeliaSnakeServer.CreateServer(mibeliaConfig.LocalIP, mibeliaConfig.SnakeServerPort))
				{
					mainLogger.Info(" OK \n");
					// > dann starten wir den Timer, der die Verarbeitung auslöst  ...
					mibeliaSnakeServer.Start();
				}
				else mainLogger.Info("FAIL :-( \n");
			}

			// > nun handhaben wir die MANUELLLE BeamerKontrolle
			// Das setzt eine installierte Beamer Kommunikationsschnittstelle voraus!
			// Syncen der Instanzen, da sich eine Veränderung des Commmode geändert haben kann!
			directWallControlViewModel.MIBELIAConfig = mibeliaConfig;
			// All three control view models get the configuration whatever the method is, because
			// the method can differ between runs and each view reads its settings from it.
			directWallControlViewModel_Viewsonic.MIBELIAConfig = mibeliaConfig;
			directWallControlViewModel_Benq.MIBELIAConfig = mibeliaConfig;

			//-----------------------------------------------------------------
			// > damit alle weiteren Instanzen auf dem laufenden bleiben?
			switch (mibeliaConfig.CommunicationMethod)
			{
				case 0:
				case 1:
				case 2:
					directWallControlViewModel.mibeliaToSanyo = mibeliaToSanyo;
					break;

				case 3:
				case 4:
				case 5:
					directWallControlViewModel.mibeliaToSeemile = mibeliaToSeemile;
					break;

				case 6: // Direct control of VIEWSONIC.COM ClassiC Beamers
				case 7: // Direct control of old Viewsonic Beamers
					directWallControlViewModel.mibeliaToViewsonic = mibeliaToViewsonic;
					directWallControlViewModel_Viewsonic.MibeliaToViewsonic = mibeliaToViewsonic;
					directWallControlViewModel_Viewsonic.ReadTimeout = mibeliaConfig.ReadTimeout;
					directWallControlViewModel_Viewsonic.CommandDelay = mibeliaConfig.CommandDelay;
					// The Viewsonic manager gets the AVR object, which stays null unless a local
					// Arduino with hard-wired AVR was set up above; for method 6 the manager
					// itself is null until a Viewsonic port is detected.
					if (mibeliaToViewsonic != null) mibeliaToViewsonic.MibeliaToAVR = mibeliaToAVR;
					break;

				case 9: // Direct control of Benq Beamers
					directWallControlViewModel.mibeliaToBenq = mibeliaToBenq;
					directWallControlViewModel_Benq.MibeliaToBenq = mibeliaToBenq;
					directWallControlViewModel_Benq.ReadTimeout = mibeliaConfig.ReadTimeout;
					directWallControlViewModel_Benq.CommandDelay = mibeliaConfig.CommandDelay;
					break;
			}
			//-----------------------------------------------------------------

			// normally we simply start the TCP Server ...
			if (powerONMode == true && (mibeliaToSeemile != null || mibeliaToSanyo != null || mibeliaToViewsonic != null || mibeliaToBenq != null))
			{
				// but when the "stupid projectors" start up (or the VRWall was turned off) manually
				// we need a workaround for automatic sequencing ...
				mainLogger.Info($"\nBooting the VRWall projectors in {mibeliaConfig.AVRTimeOut / 1000} seconds.\n\n");
				// FYI: the whole timeout is based on the projector boot up time

				powerONTimer = new Timer(mibeliaConfig.AVRTimeOut + 500);
				// The delay is AVRTimeOut plus 500 ms. For example, an AVRTimeOut of 30000 fires
				// after 30.5 s, while the log above shows 30 seconds because of integer division.
				powerONTimer.Elapsed += powerONTimerTick;
				powerONTimer.AutoReset = false;
				powerONTimer.Enabled = true;
				powerONTimer.Start();

				// Hide goes through BeginInvoke because this code runs on the timer thread; in
				// power-on mode the window starts hidden.
				this.Dispatcher.BeginInvoke(new Action(() => {
					Hide();
				}));
			}
			else
			{
				// No proxy server is started unless a projector manager exists; serial-only
				// methods whose managers are created later by change events end up here.
				if (mibeliaToSeemile != null || mibeliaToSanyo != null || mibeliaToViewsonic != null || mibeliaToBenq != null)
				{
					// > und erst dann X sekunden später kommen wir in eine Live-Schleife
					// > hier geht es dann los:
					mainLogger.Info($"Starting the TCP proxy server ...");
					// The case groups must match the wiring switch above, so that each method
					// starts the server of the manager it actually created.
					switch (mibeliaConfig.CommunicationMethod)
					{
						case 0:
						case 1:
						case 2:
							if (mibeliaToSanyo.StartTCPServer()) mainLogger.Info($" OK \n");
							else
							{
								mainLogger.Info("FAIL :-( \n");
								mibeliaToSanyo.Stop();
							}
							break;
						case 3:
						case 4:
						case 5:
							if (mibeliaToSeemile.StartTCPServer()) mainLogger.Info($" OK \n");
							else
							{
								mainLogger.Info("FAIL :-( \n");
								mibeliaToSeemile.Stop();
							}
							break;
						case 6:
						case 7:
							if (mibeliaToViewsonic.StartTCPServer()) mainLogger.Info($" OK \n");
							else
							{
								mainLogger.Info("FAIL :-( \n");
								mibeliaToViewsonic.Stop();
							}
							break;
						case 9:
							if (mibeliaToBenq.StartTCPServer()) mainLogger.Info($" OK \n");
							else
							{
								mainLogger.Info("FAIL :-( \n");
								mibeliaToBenq.Stop();
							}
							break;
					}
					mainLogger.Info(" \n");

					mainLogger.Info($"The system is ready.\n\n");
				}
				else
				{
					mainLogger.Info(" \n");
					mainLogger.Info($"Failed to find any projectors. TCP proxy server closed. \n\n");
				}
			}
		}

		/// <summary>
		/// The PowerOn timer event handler powers up the beamers on an automated start procedure
		/// aka /VRWall_ON
		/// </summary>
		private void powerONTimerTick(object source, ElapsedEventArgs e)
		{
			// One-shot timer, stopped again so it cannot fire a second time.
			powerONTimer.Stop();

			if (powerONMode == true)
			{
				mainLogger.Info("Powering UP ...\n");
				if (mibeliaConfig.AVRCommunicationMethod > 0 && mibeliaToAVR != null)
				{
					// LAMP on is only sent for methods 0 to 2, and only when an AVR manager
					// exists.
					if (mibeliaConfig.CommunicationMethod < 3)
						mibeliaToAVR.processCommand("LAMP on");
				}

				// creating a string with ALL ! commands ready to be sent
				string PowerONCommand = string.Join(" ", mibeliaConfig.CmdsPOWERON);
				// sending it only when it has a non null length ...
				switch (mibeliaConfig.CommunicationMethod)
				{
					// The command list is joined with spaces, so {"A","B"} becomes "A B"; an empty
					// list gives "", which is not sent.
					case 0:
					case 1:
					case 2:
						if (mibeliaToSanyo != null)
						{
							if (PowerONCommand.Length > 0) mibeliaToSanyo.processCommand(PowerONCommand);
						}
						break;
					case 3:
					case 4:
					case 5:
						if (mibeliaToSeemile != null)
						{
							if (PowerONCommand.Length > 0) mibeliaToSeemile.processCommand(PowerONCommand);
						}
						break;
					case 6:
					case 7:
						if (mibeliaToViewsonic != null)
						{
							if (PowerONCommand.Length > 0)
							{
								// first we send it ...
								mibeliaToViewsonic.processCommand(PowerONCommand);
								// and then we wait for an answer (which we will ignore)
								mibeliaToViewsonic.getAnswers();
							}
						}
						break;
					case 9:
						if (mibeliaToBenq != null)
						{
							if (PowerONCommand.Length > 0)
							{
								// first we send it ...
								mibeliaToBenq.HandleCommandList(PowerONCommand);
								// and then we wait for an answer (which we will ignore)
								mibeliaToBenq.getAnswers();

								// Everything that's powered on, has been power off'ed before
								// so we need to empty the buffer to make the server usable by clients
								mibeliaToBenq.Disconnect();
							}
						}
						break;
				}

				// after waiting and powering up the system and if we have any POWERON commands (skip this, if none)
				PowerONCommand = string.Join(" ", mibeliaConfig.PowerONCommands);
				// sending it only when it has a non null length ...
				if (PowerONCommand.Length > 0)
				{
					mainLogger.Info($"Waiting {mibeliaConfig.PowerONDelay / 1000}s for PowerUP ...");
					mainLogger.Info($"OK\n\n");

					// sending the manual power on commands NOW ...
					mainLogger.Info($"Sending initial commands to projectors\n");
					switch (mibeliaConfig.CommunicationMethod)
					{
						case 0:
						case 1:
						case 2:
							mibeliaToSanyo.processCommand(PowerONCommand);
							{
								// and then we wait for an answer (which we will ignore)
								List<Tuple<string, string>> tempAnswerList = mibeliaToSanyo.getAnswers();
								// The replies are collected only to wait for and drain the
								// answers; their contents are not acted on.
								foreach (Tuple<string, string> L in tempAnswerList) if (L.Item2.Contains("Error")) { }
							}
							break;
						case 3:
						case 4:
						case 5:
							mibeliaToSeemile.processCommand(PowerONCommand);
							{
								// and then we wait for an answer (which we will ignore)
								List<Tuple<string, string>> tempAnswerList = mibeliaToSeemile.getAnswers();
								foreach (Tuple<string, string> L in tempAnswerList) if (L.Item2.Contains("Error")) { }
							}
							break;
						case 6:
						case 7:
							mibeliaToViewsonic.processCommand(PowerONCommand);
							{
								// and then we wait for an answer (which we will ignore)
								List<Tuple<string, string>> tempAnswerList = mibeliaToViewsonic.getAnswers();
								foreach (Tuple<string, string> L in tempAnswerList) if (L.Item2.Contains("Error")) { }
							}
							break;
						case 9:
							mibeliaToBenq.HandleCommandList(PowerONCommand);
							{
								// and then we wait for an answer (which we will ignore)
								List<Tuple<string, string>> tempAnswerList = mibeliaToBenq.getAnswers();
								foreach (Tuple<string, string> L in tempAnswerList) if (L.Item2.Contains("Error")) { }
							}
							break;
					}
				}

				mainLogger.Info($"Starting the TCP proxy server ...");
				// Only the manager of the configured method exists, so this starts its server, as
				// initTimerTick does.
				if (mibeliaToSanyo?.StartTCPServer() ?? mibeliaToSeemile?.StartTCPServer() ?? mibeliaToViewsonic?.StartTCPServer() ?? mibeliaToBenq.StartTCPServer()) mainLogger.Info($" OK \n");
				else
				{
					mainLogger.Info("FAIL :-( \n");
					mibeliaToSanyo?.Stop(); mibeliaToSeemile?.Stop(); mibeliaToViewsonic?.Stop(); mibeliaToBenq?.Stop();
				}
				mainLogger.Info(" \n");

				mainLogger.Info($"The system is ready.\n");
				mainLogger.Info(" \n");
			}
		}

		/// <summary>
		/// This handy method Stops all server threats individually ...
		/// </summary>
		private void StopServers()
		{
			// Each manager is null-checked because only the ones for the configured method and
			// options are ever created; the Snake server is stopped first and the AVR link last.
			if (mibeliaSnakeServer != null) mibeliaSnakeServer.Stop();
			if (mibeliaToSanyo != null) mibeliaToSanyo.Stop();
			if (mibeliaToSeemile != null) mibeliaToSeemile.Stop();
			if (mibeliaToViewsonic != null) mibeliaToViewsonic.Stop();
			if (mibeliaToBenq != null) mibeliaToBenq.Stop();
			if (mibeliaToAVR != null) mibeliaToAVR.Stop();
		}

		/// <summary>
		/// This is the avrListChanged event handler, 
		/// that updates the AVR Port list and the AVR thread as soon as the system detects changes in the port list
		/// </summary>
		public void avrListChanged(object sender, EventArgs e)
		{
			// here we will HANDLE a change in position and number of attached AVR boards
			// method 0 is for NO AVRs available (standard boot righton ...)
			// method 1 is hardware connection, where the Arduino programming cannot be done via the projector system
			// so we only support method 2
			if (mibeliaConfig.AVRCommunicationMethod > 1)
			{
				// The dynamic list is rebuilt from scratch on every change, so ports that have
				// disappeared drop out and are not kept from an earlier scan.
				mibeliaConfig.DynamicAVRPorts.Clear(); // bring down the set ...
												   // fill the set with the ports found during polling
				foreach (string s in serialPortManager.activeAVRPorts) mibeliaConfig.DynamicAVRPorts.Add(s);
				// when we dont have any AVR, we may NEED to start one
				if (mibeliaToAVR == null)
				{
					mainLogger.Info("Starting the AVR commumication manager using the autodetected port(s): ", mibeliaConfig.DynamicAVRPorts);
					mibeliaToAVR = new MIBELIAToAVR(mibeliaConfig, avrViewModel.logger);
					// A manager created by a change event needs an explicit Connect, like the
					// one created at startup.
					mibeliaToAVR.Connect();
					if (mibeliaConfig != null) mainLogger.Info("AVR commumication manager is running.\n\n");
					else mainLogger.Error("AVR commumication manager startup FAILED!\n\n");
				}
				// or update an existing connection - we also need to do this when LESS AVR are found than before ...
				else
				{
					// we hand that to the existing AVR object for complete update
					mainLogger.Info("Updating the AVR commumication manager with recently autodetected port(s): ", mibeliaConfig.DynamicAVRPorts);
					// The existing manager gets the whole new list, which also covers the case of
					// fewer AVRs than before.
					mibeliaToAVR.UpdateAVRPortList(mibeliaConfig.DynamicAVRPorts);
					mainLogger.Info("AVR commumication manager update complete.\n\n");
				}
			}
		}

		/// <summary>
		/// This is the sanyoListChanged event handler, 
		/// that updates the Sanyo/Panasonic/Canon Port list and the Sanyo thread 
		/// as soon as the system detects changes in the port list
		/// </summary>
		public void SanyoListChanged(object sender, EventArgs e)
		{
			// It has the same functionality as the Vivitek messages give at the event and
			// those serial port changes are being handled by the MIBELIASerialPortManager ****sync****
			mainLogger.Info("New Sanyo/Panasonic/Canon Portlist detected: ", serialPortManager.activeSanyoPorts);
			// This handler only logs; no Sanyo manager is created or updated here.
			mainLogger.Info("Starting Sanyo/Panasonic/Canon commumication manager... ");
			mainLogger.Info("OK \n\n");
		}

		/// <summary>
		/// This is the vivitekListChanged event handler, 
		/// that logs the Vivitek Port list 
		/// as soon as the system detects changes in the port list
		/// </summary>
		public void VivitekListChanged(object sender, EventArgs e)
		{
			// It has the same functionality as the Vivitek messages give at the event and
			// those serial port changes are being handled by the MIBELIASerialPortManager ****sync****
			mainLogger.Info("Change in Vivitek List - new list: ");
			// Each port is followed by a space, so COM3 and COM4 are logged as "COM3 COM4 "; an
			// empty list logs an empty string.
			string temp = string.Empty;

			// create the string with all active VivitekPorts
			foreach (string s in serialPortManager.activeVivitekPorts) temp += $"{s} ";

			// and write everything at once
			mainLogger.Info(temp);
			mainLogger.Info("\n");
		}

		/// <summary>
		/// This is the seemileListChanged event handler, 
		/// that updates the Seemile Port list and the Seemile thread as soon as the system detects changes in the port list
		/// </summary>
		public void SeemileListChanged(object sender, EventArgs e)
		{
			// here we will HANDLE a change in position and number of attached projectors
			if (mibeliaConfig.CommunicationMethod == 5)
			{
				// Only method 5 rebuilds the list here; for other methods the event is ignored.
				mibeliaConfig.DynamicBeamerSerialPorts.Clear(); // bring down the set ...
															// fill the set with the ports found during polling
				foreach (string s in serialPortManager.activeSeemilePorts) mibeliaConfig.DynamicBeamerSerialPorts.Add(s);
				// when we dont have any projector manager, we may NEED to start one
				if (mibeliaToSeemile == null)
				{
					mainLogger.Info("Starting the projector commumication manager using the autodetected port(s): ", mibeliaConfig.DynamicBeamerSerialPorts);
					mibeliaToSeemile = new MIBELIAToSeemile(mibeliaConfig, commandViewModel.logger);
					mibeliaToSeemile.Connect();
					if (mibeliaConfig != null) mainLogger.Info("Projector commumication manager is running.\n\n");
					else mainLogger.Error("Projector commumication manager startup FAILED!\n\n)");
				}
				// or update an existing connection - we also need to do this when LESS projectors are found than before ...
				else
				{
					// we hand that to the existing projector object for complete update
					mainLogger.Info("Updating the projector commumication manager with recently autodetected port(s): ", mibeliaConfig.DynamicBeamerSerialPorts);
					// hand the entire portlist over to the mibeliaToSeemile listener
					mibeliaToSeemile.UpdateSeemilePortList(mibeliaConfig.DynamicBeamerSerialPorts);
					mainViewModel.logger.Info("Projector commumication manager update complete.\n\n");
				}
			}
		}
		/// <summary>
		/// This is the viewsonicListChanged event handler, 
		/// that updates the Viewsonic Port list and the Viewsonic thread as soon as the system detects changes in the port list
		/// </summary>
		public void ViewsonicListChanged(object sender, EventArgs e)
		{
			// here we will HANDLE a change in position and number of attached projectors
			if (mibeliaConfig.CommunicationMethod == 6)
			{
				// Only method 6 rebuilds the shared DynamicBeamerSerialPorts list here, and it is
				// fully replaced each time.
				mibeliaConfig.DynamicBeamerSerialPorts.Clear(); // bring down the set ...
															// fill the set with the ports found during polling
				foreach (string s in serialPortManager.activeViewsonicPorts) mibeliaConfig.DynamicBeamerSerialPorts.Add(s);
				// when we dont have any projector manager, we may NEED to start one
				if (mibeliaToViewsonic == null)
				{
					mainLogger.Info("Starting the projector commumication manager using the autodetected port(s): ", mibeliaConfig.DynamicBeamerSerialPorts);
					mibeliaToViewsonic = new MIBELIAToViewsonic(mibeliaConfig, commandViewModel.logger);
					mibeliaToViewsonic.Connect();
					if (mibeliaConfig != null) mainLogger.Info("Projector commumication manager is running.\n\n");
					else mainLogger.Error("Projector commumication manager startup FAILED!\n\n)");
				}
				// or update an existing connection - we also need to do this when LESS projectors are found than before ...
				else
				{
					// we hand that to the existing projector object for complete update
					mainLogger.Info("Updating the projector commumication manager with recently autodetected port(s): ", mibeliaConfig.DynamicBeamerSerialPorts);
					// hand the entire portlist over to the mibeliaTo listener
					mibeliaToViewsonic.UpdateViewsonicPortList(mibeliaConfig.DynamicBeamerSerialPorts);
					mainViewModel.logger.Info("Projector commumication manager update complete.\n\n");
				}
			}
		}

		/// <summary>
		/// Restore command, that can be called from anywhere in the program
		/// It restores the application from minimized to normal mode
		/// </summary>
		public void BringToForeground()
		{
			// Hidden covers the case where the window was sent to the tray; Show alone would not
			// undo minimize, so the state is also reset.
			if (this.WindowState == WindowState.Minimized || this.Visibility == Visibility.Hidden)
			{
				this.Show();
				this.WindowState = WindowState.Normal;
			}

			// According to some sources these steps gurantee that an app will be brought to foreground.
			this.Activate();
			// Toggling Topmost on and off lifts the window above other windows and then returns it
			// to normal z-order.
			this.Topmost = true;
			this.Topmost = false;
			this.Focus();
		}

		/// <summary>
		/// This is the main MIBELIA window closing event handler, 
		/// that will stop the MIBELIA server thread as well as the Snake server thread, 
		/// if those are running ...
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Closing by any route, including the title bar, stops all servers.
			StopServers();
		}

		//===============================================================================================

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			// Setting Width or Height triggers another size change, so only the changed axis
			// drives the other. With an aspect of 1.4285, a width of 700 gives a height of 490,
			// and a height of 490 gives a width of about 700.
			if (sizeInfo.WidthChanged) Height = sizeInfo.NewSize.Width / aspect;
			else Width = sizeInfo.NewSize.Height * aspect;
		}

		/// <summary>
		/// initialization complete event handler ...
		/// </summary>
		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);
			lastWindowState = WindowState;
		}

		protected override void OnStateChanged(EventArgs e)
		{
			// assume the user just restored the minimized window ...
			if (WindowState == WindowState.Minimized)
			{
				// Minimizing hides the window to the tray. lastWindowState is not updated here, so
				// a restore returns to the last non-minimized state.
				Hide();
			}
			else /* the same when window state changed to normal */
			{
				lastWindowState = WindowState;
			}
		}

		private void OnVisibilityClick(object sender, RoutedEventArgs e)
		{
			// This toggles only the tray icon, not the window.
			notifyIcon.Visibility = notifyIcon.Visibility == Visibility.Visible ?
		   Visibility.Collapsed : Visibility.Visible;
		}

		private void ShowHideMainWindow()
		{
			if (this.Visibility == Visibility.Hidden)
			{
				Show();
				// Restores the state saved when the window was hidden, never Minimized unless the
				// window started minimized.
				WindowState = lastWindowState;
			}
			else
			{
				lastWindowState = WindowState;
				Hide();
			}
		}

		private void OnNotifyIconDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
			{
				ShowHideMainWindow();
			}
		}

		/// <summary>
		/// tray icon right click menu event handler ...
		/// </summary>
		private void OnShowHideClick(object sender, RoutedEventArgs e)
		{
			ShowHideMainWindow();
		}

		private void OnExitClick(object sender, RoutedEventArgs e)
		{
			StopServers();
			Close();
		}

		/// <summary>
		/// This is the shutdown event handler, that powers the projectors off
		/// and then shuts down the computer ...
		/// </summary>
		private void OnShutdownWall_Click(object sender, RoutedEventArgs e)
		{
			// Nothing is sent to the wall unless the user confirms with Yes.
			if (MessageBoxResult.Yes == MessageBox.Show("Shutdown VR-Wall", "Question",
				MessageBoxButton.YesNo, MessageBoxImage.Question))
			{
				// for all of the standard connection methods we simply take the software power off
				// route, which is probably supported by most standard projectors.
				// The second choice is the usual AVR hardwired powerdown ...
				if (mibeliaConfig.CommunicationMethod < 4 && mibeliaConfig.AVRCommunicationMethod > 0 && mibeliaToAVR != null)
				{
					// The hardware LAMP off path is only taken for methods below 4 with an AVR
					// manager; every other setup uses the software power-off commands below.
					mibeliaToAVR.processCommand("LAMP off");
					Thread.Sleep(1000);
					// shutdown -s -t 10 leaves 10 seconds before Windows powers off, so Close and
					// the server stops can still run.
					System.Diagnostics.Process.Start("Shutdown", "-s -t 10");
					Close();
				}
				else
				{
					string PowerOFFCommand;

					// creating a string with ALL ! commands ready to be sent
					switch (mibeliaConfig.CommunicationMethod)
					{
						case 0:
						case 1:
						case 2:
							// Methods 0 to 2 send no power-off commands in this branch.
							break;
						case 3: 
						case 4:
						case 5:
							PowerOFFCommand = string.Join(" ", mibeliaConfig.CmdsPOWEROFF);
							// null for method 3, and for 5 while no Seemile port is detected
							mibeliaToSeemile?.processCommand(PowerOFFCommand);
							break;
						case 6:
						case 7:
							PowerOFFCommand = string.Join(" ", mibeliaConfig.CmdsPOWEROFF);
							mibeliaToViewsonic?.processCommand(PowerOFFCommand);
							break;
						case 9:
							PowerOFFCommand = string.Join(" ", mibeliaConfig.CmdsPOWEROFF);
							mibeliaToBenq.HandleCommandList(PowerOFFCommand);
							break;
					}
					// The 3 s sleep blocks the UI thread so the projectors can process the
					// commands before Windows shutdown begins.
					Thread.Sleep(3000); // give the beamer a little time to handle the commands
					System.Diagnostics.Process.Start("Shutdown", "-s -t 10");
					Thread.Sleep(1000);
					Close();
				}
			}
		}

		/// <summary>
		/// This is the main MIBELIA window event handler for the menu buttons,
		/// that switches the shown view ...
		/// </summary>
		private void buttonCallBack_Click(object sender, RoutedEventArgs e)
		{
			ToggleButton T = (ToggleButton)sender;
			// Every child of StackPanelMainMenu must be a ToggleButton or this cast throws.
			// Buttons are compared by Content, so two buttons with the same caption would both
			// stay checked.
			foreach (ToggleButton TG in StackPanelMainMenu.Children)
				if (TG.Content != T.Content) TG.IsChecked = false;

			if (T == ButtonExit)
			{
				StopServers();
				Close();
			}
			else
			if (T == ButtonShutdown)
			{
				OnShutdownWall_Click(sender, e);
			}
			else
			{
				// Changing DataContext switches the view, because the Views ContentControl binds
				// its Content to the DataContext.
				if (T == ButtonMain) this.DataContext = mainViewModel;
				if (T == ButtonCommand) this.DataContext = commandViewModel;
				if (T == ButtonAVR) this.DataContext = avrViewModel;
				if (T == ButtonSnake) this.DataContext = snakeViewModel;
				if (T == ButtonRS232) this.DataContext = serialManagerViewModel;
				// ViewSonic & Controls moved around ...
				switch (mibeliaConfig.CommunicationMethod)
				{
					// everything that supports real ascii communication
					case 0:
					case 1:
					case 2:
					case 3:
					case 4:
					case 5:
						// The Control view depends on the method; for a method with no case here,
						// DataContext is left unchanged.
						if (T == ButtonControl) this.DataContext = directWallControlViewModel;
						break;
					case 6:
					case 7:
						if (T == ButtonControl) this.DataContext = directWallControlViewModel_Viewsonic;
						break;
					case 9:
						if (T == ButtonControl) this.DataContext = directWallControlViewModel_Benq;
						break;
				}
			}
		}
	}
}
