/*
 * Lets the user drive the connected devices through button presses and list selections. Outside
 * code assigns MIBELIAConfig and one or more link objects, and each link setter recomputes
 * ButtonEnabled, which doubles as the busy flag that the button command's CanExecute reads. A
 * press runs ProcessCommandSequence, and an assignment to SelectedGammaValue or SelectedCTValue
 * runs its setter; each path clears the flag, builds one space-separated command string and starts
 * a task running processCommandsThread. That method sends on a dedicated thread, waits for it,
 * logs the answers and sets the flag again. All setters here serialize on the base class's
 * _locker.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.ComponentModel;
using mibelia.LogBase;
using System.Windows.Media.Media3D;

namespace mibelia.ViewModels
{
    /// <summary>
    /// Turns button captions into command lists taken from MIBELIAConfig. Each list is sent over the
    /// device link that MIBELIAConfig.CommunicationMethod selects, and every answer is logged. Sends
    /// run on background threads.
    /// </summary>
    public class DirectWallControlViewModel : MIBELIAViewModelBase
    {
        /// <summary>
        /// Must be assigned before any send. ProcessCommandSequence reads its command lists and
        /// processCommandsThread switches on its CommunicationMethod, and neither checks it for
        /// null first. CommandDelay reads 0 while it is null.
        /// </summary>
        private MIBELIAConfiguration _mibeliaConfig;

        /// <summary>
        /// processCommandsThread returns early only when all four of these are null. Otherwise it
        /// uses whichever one CommunicationMethod picks, for the send and for reading the answers.
        /// </summary>
        private MIBELIAToSanyo _mibeliaToSanyo;
        private MIBELIAToSeemile _mibeliaToSeemile;
        private MIBELIAToViewsonic _mibeliaToViewsonic;
        private MIBELIAToBenq _mibeliaToBenq;
        /// <summary>
        /// The command parameter is compared against the caption properties. Its CanExecute returns
        /// ButtonEnabled, so a bound button is refused while a send runs.
        /// </summary>
        private readonly DelegateCommand<string> _clickOnButtonCommand;
        /// <summary>
        /// Starts false. Only a link setter that finds a usable link sets it to true. It is cleared
        /// again for the length of each send.
        /// </summary>
        private bool _buttonEnabled;

        #region Strings for Link-Button-Content

        /// <summary>
        /// Captions double as lookup keys. ProcessCommandSequence compares the command parameter
        /// with the current caption values, so changing a caption here or through its setter
        /// changes which parameter selects which command list.
        /// </summary>
        private string _sPowerON = "Power ON";
        private string _sPowerOFF = "Power OFF";
        private string _sPowerSTATE = "Power ?";
        /// <summary>
        /// Boot CMDs sends MIBELIAConfig.PowerONCommands, a separate list from CmdsPOWERON, which
        /// Power ON sends.
        /// </summary>
        private string _sBootCMDs = "Boot CMDs";

        private string _s3DON = "3D ON";
        private string _s3DOFF = "3D OFF";
        private string _s3DSTATE = "3D ?";

        private string _sBlankON = "VMute ON";
        private string _sBlankOFF = "VMute OFF";
        private string _sBlankSTATE = "VMute ?";

        private string _sEcoON = "Lamp ECO";
        private string _sEcoOFF = "Lamp NORMAL";
        private string _sEcoSTATE = "Lamp ?";

        private string _sStereoReal = "Stereo Real";
        private string _sStereoDynamic = "Stereo Dynamic";

        private string _sMonoReal = "Mono Real";
        private string _sMonoDynamic = "Mono Dynamic";
        private string _sMonoDefault = "Mono Default";
        private string _sMonoPhoto = "Mono Photo";
        private string _sMonoPresentation = "Mono Presenation";

        /// <summary>
        /// WallMode ? sends two lists joined in order, CmdsGETSTEREOMODE and then CmdsGETIMAGEMODE.
        /// The 3D ? caption sends only the first of them.
        /// </summary>
        private string _sViewModeSTATE = "WallMode ?";

        private string _s3DFS = "3D FrameSeq";
        private string _s3DSBS = "3D SideBySide";

        private string _sVMVivid = "Vivid";
        private string _sVMGame = "Game";
        /// <summary>
        /// Movie maps to MIBELIAConfig.CmdsVMVIDEO. The other view-mode captions map to the list
        /// carrying their own name, such as CmdsVMVIVID for Vivid.
        /// </summary>
        private string _sVMMovie = "Movie";
        private string _sVMBrightest = "Brightest";
        private string _sVMUser = "User";
        private string _sVMState = "ViewMode ?";

        private string _sUMBriInc = "Bri +";
        private string _sUMBriDec = "Bri -";
        private string _sUMContInc = "Cont +";
        private string _sUMContDec = "Cont -";
        private string _sUMSharpInc = "Sharp +";
        private string _sUMSharpDec = "Sharp -";
        private string _sUMSatInc = "Sat +";
        private string _sUMSatDec = "Sat -";

        #endregion

        /// <summary>
        /// Entries are sent verbatim after "gamma=", so choosing 2.2 produces the command
        /// gamma=2.2. No parsing or range check happens on this side.
        /// </summary>
        private ObservableCollection<string> _gammaValues = new ObservableCollection<string>() { "1.6", "1.8", "2.0", "2.1", "2.2", "2.3", "2.4", "2.5", "2.6", "2.8" };
        /// <summary>
        /// Each entry is appended verbatim to "ct=". For example, warm becomes the command ct=warm.
        /// </summary>
        private ObservableCollection<string> _ctValues = new ObservableCollection<string>() {"cool", "normal", "warm"};
        /// <summary>
        /// Both selections start empty and are set here without their setters, so nothing is sent
        /// at construction.
        /// </summary>
        private string _selectedGammaValue = string.Empty;
        private string _selectedCTValue = string.Empty;

        /// <summary>
        /// Each entry must parse as an int, because SelectedCommandDelay calls int.Parse on it. The
        /// parsed value is stored in MIBELIAConfig.CommandDelay.
        /// </summary>
        private ObservableCollection<string> _commandDelayValues = new ObservableCollection<string>() { "0", "10", "50", "100", "250", "500", "1000", "2500", "5000", "10000", "25000", "60000" };
        /// <summary>
        /// Holds only the raw text, while the parsed number lives in MIBELIAConfig.CommandDelay.
        /// This field therefore starts empty even when the configuration already carries a delay.
        /// </summary>
        private string _selectedCommandDelay = string.Empty;

        public DirectWallControlViewModel()
        {
            logger.Info("belteTro VR-Wall management utility\n\n");
            // Writing the field directly skips RaiseCanExecuteChanged. That call could do nothing
            // yet anyway, because the command is only created on the next statement.
            _buttonEnabled = false;
            // The execute delegate forwards the parameter to ProcessCommandSequence. The predicate
            // reads ButtonEnabled on every query, so later flag changes take effect without
            // rebuilding the command.
            _clickOnButtonCommand = new DelegateCommand<string>((s) =>
            {
                ProcessCommandSequence(s);
            },
                (s) => ButtonEnabled);
        }

        /// <summary>
        /// Assigning a configuration raises no PropertyChanged, not even for CommandDelay, which
        /// reads its value from this object.
        /// </summary>
        public MIBELIAConfiguration MIBELIAConfig
        {
            get { return _mibeliaConfig; }
            set
            {
                lock (_locker)
                {
                    _mibeliaConfig = value;
                }
            }
        }

        /// <summary>
        /// Each link setter first clears ButtonEnabled and sets it again only for a usable link, so
        /// the most recent link assignment decides the flag. Assigning null to one link disables
        /// the buttons even if another link is still set.
        /// </summary>
        public MIBELIAToSanyo mibeliaToSanyo
        {
            get { return _mibeliaToSanyo; }
            set
            {
                lock (_locker)
                {
                    _mibeliaToSanyo = value;

                    // ButtonEnabled's setter takes _locker again. C# locks are re-entrant for the
                    // thread that holds them, so this nested acquire does not block.
                    ButtonEnabled = false;
                    if (_mibeliaToSanyo != null)
                        ButtonEnabled = true;
                }
            }
        }

        /// <summary>
        /// This link counts as usable only when GetConnectionCount is above zero. A link object
        /// with no connections leaves the buttons disabled.
        /// </summary>
        public MIBELIAToSeemile mibeliaToSeemile
        {
            get { return _mibeliaToSeemile; }
            set
            {
                lock (_locker)
                {
                    _mibeliaToSeemile = value;

                    ButtonEnabled = false;
                    if (_mibeliaToSeemile != null && _mibeliaToSeemile.GetConnectionCount > 0)
                        ButtonEnabled = true;
                }
            }
        }

        public MIBELIAToViewsonic mibeliaToViewsonic
        {
            get { return _mibeliaToViewsonic; }
            set
            {
                lock (_locker)
                {
                    _mibeliaToViewsonic = value;

                    ButtonEnabled = false;
                    if (_mibeliaToViewsonic != null)
                        ButtonEnabled = true;
                }
            }
        }

        public MIBELIAToBenq mibeliaToBenq
        {
            get { return _mibeliaToBenq; }
            set
            {
                lock (_locker)
                {
                    _mibeliaToBenq = value;

                    ButtonEnabled = false;
                    if (_mibeliaToBenq != null)
                        ButtonEnabled = true;

                }
            }
        }

        /// <summary>
        /// Reads 0 and ignores writes while MIBELIAConfig is null, and an ignored write raises no
        /// PropertyChanged. Otherwise the value is stored in the configuration object rather than
        /// in this view model.
        /// </summary>
        public int CommandDelay
        {
            get { return (MIBELIAConfig != null) ? MIBELIAConfig.CommandDelay : 0; }
            set
            {
                lock (_locker)
                {
                    if (MIBELIAConfig != null)
                    {
                        MIBELIAConfig.CommandDelay = value;

                        OnPropertyChanged(new PropertyChangedEventArgs(nameof(CommandDelay)));
                    }
                }
            }
        }
        #region Link-Button Contents
        /// <summary>
        /// Caption setters replace the text and notify while holding _locker. Because captions are
        /// matched by value, renaming one at run time moves its command list to the new text.
        /// </summary>
        public string S3DFS
        {
            get { return _s3DFS; }
            set
            {
                lock (_locker)
                {
                    _s3DFS = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(S3DFS)));
                }
            }
        }

        public string S3DSBS
        {
            get { return _s3DSBS; }
            set
            {
                lock (_locker)
                {
                    _s3DSBS = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(S3DSBS)));
                }
            }
        }

        public string SVMVivid
        {
            get { return _sVMVivid; }
            set
            {
                lock (_locker)
                {
                    _sVMVivid = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SVMVivid)));
                }
            }
        }

        public string SVMGame
        {
            get { return _sVMGame; }
            set
            {
                lock (_locker)
                {
                    _sVMGame = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SVMGame)));
                }
            }
        }

        public string SVMMovie
        {
            get { return _sVMMovie; }
            set
            {
                lock (_locker)
                {
                    _sVMMovie = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SVMMovie)));
                }
            }
        }

        public string SVMBrightest
        {
            get { return _sVMBrightest; }
            set
            {
                lock (_locker)
                {
                    _sVMBrightest = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SVMBrightest)));
                }
            }
        }

        public string SVMUser
        {
            get { return _sVMUser; }
            set
            {
                lock (_locker)
                {
                    _sVMUser = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SVMUser)));
                }
            }
        }

        /// <summary>
        /// ViewMode ? sends CmdsVMSTATE, which is a separate query from the WallMode ? pair.
        /// </summary>
        public string SVMState
        {
            get { return _sVMState; }
            set
            {
                lock (_locker)
                {
                    _sVMState = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SVMState)));
                }
            }
        }


        /// <summary>
        /// The eight adjustment captions, Bri + through Sat -, each send the single list of
        /// matching name, CmdsUMBRIINC through CmdsUMSATDEC. One press sends that list once.
        /// </summary>
        public string SUMBriInc
        {
            get { return _sUMBriInc; }
            set
            {
                lock (_locker)
                {
                    _sUMBriInc = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SUMBriInc)));
                }
            }
        }

        public string SUMBriDec
        {
            get { return _sUMBriDec; }
            set
            {
                lock (_locker)
                {
                    _sUMBriDec = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SUMBriDec)));
                }
            }
        }

        public string SUMContInc
        {
            get { return _sUMContInc; }
            set
            {
                lock (_locker)
                {
                    _sUMContInc = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SUMContInc)));
                }
            }
        }

        public string SUMContDec
        {
            get { return _sUMContDec; }
            set
            {
                lock (_locker)
                {
                    _sUMContDec = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SUMContDec)));
                }
            }
        }

        public string SUMSharpInc
        {
            get { return _sUMSharpInc; }
            set
            {
                lock (_locker)
                {
                    _sUMSharpInc = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SUMSharpInc)));
                }
            }
        }

        public string SUMSharpDec
        {
            get { return _sUMSharpDec; }
            set
            {
                lock (_locker)
                {
                    _sUMSharpDec = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SUMSharpDec)));
                }
            }
        }

        public string SUMSatInc
        {
            get { return _sUMSatInc; }
            set
            {
                lock (_locker)
                {
                    _sUMSatInc = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SUMSatInc)));
                }
            }
        }

        public string SUMSatDec
        {
            get { return _sUMSatDec; }
            set
            {
                lock (_locker)
                {
                    _sUMSatDec = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SUMSatDec)));
                }
            }
        }


        public string SPowerON
        {
            get { return _sPowerON; }
            set
            {
                lock (_locker)
                {
                    _sPowerON = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SPowerON)));
                }
            }
        }

        public string SPowerOFF
        {
            get { return _sPowerOFF; }
            set
            {
                lock (_locker)
                {
                    _sPowerOFF = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SPowerOFF)));
                }
            }
        }

        public string SPowerSTATE
        {
            get { return _sPowerSTATE; }
            set
            {
                lock (_locker)
                {
                    _sPowerSTATE = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SPowerSTATE)));
                }
            }
        }

        public string SBootCMDs
        {
            get { return _sBootCMDs; }
            set
            {
                lock (_locker)
                {
                    _sBootCMDs = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SBootCMDs)));
                }
            }
        }

        public string S3DON
        {
            get { return _s3DON; }
            set
            {
                lock (_locker)
                {
                    _s3DON = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(S3DON)));
                }
            }
        }

        public string S3DOFF
        {
            get { return _s3DOFF; }
            set
            {
                lock (_locker)
                {
                    _s3DOFF = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(S3DOFF)));
                }
            }
        }

        public string S3DSTATE
        {
            get { return _s3DSTATE; }
            set
            {
                lock (_locker)
                {
                    _s3DSTATE = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(S3DSTATE)));
                }
            }
        }

        /// <summary>
        /// The VMute captions map to CmdsBLANK, CmdsUNBLANK and CmdsGETBLANKSTATE.
        /// </summary>
        public string SBlankON
        {
            get { return _sBlankON; }
            set
            {
                lock (_locker)
                {
                    _sBlankON = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SBlankON)));
                }
            }
        }

        public string SBlankOFF
        {
            get { return _sBlankOFF; }
            set
            {
                lock (_locker)
                {
                    _sBlankOFF = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SBlankOFF)));
                }
            }
        }

        public string SBlankSTATE
        {
            get { return _sBlankSTATE; }
            set
            {
                lock (_locker)
                {
                    _sBlankSTATE = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SBlankSTATE)));
                }
            }
        }

        /// <summary>
        /// Lamp ECO sends CmdsLAMPMODEECO, Lamp NORMAL sends CmdsLAMPMODENORMAL and Lamp ? sends
        /// CmdsGETLAMPMODE.
        /// </summary>
        public string SEcoON
        {
            get { return _sEcoON; }
            set
            {
                lock (_locker)
                {
                    _sEcoON = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SEcoON)));
                }
            }
        }

        public string SEcoOFF
        {
            get { return _sEcoOFF; }
            set
            {
                lock (_locker)
                {
                    _sEcoOFF = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SEcoOFF)));
                }
            }
        }

        public string SEcoSTATE
        {
            get { return _sEcoSTATE; }
            set
            {
                lock (_locker)
                {
                    _sEcoSTATE = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SEcoSTATE)));
                }
            }
        }

        public string SMonoReal
        {
            get { return _sMonoReal; }
            set
            {
                lock (_locker)
                {
                    _sMonoReal = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SMonoReal)));
                }
            }
        }

        public string SMonoDynamic
        {
            get { return _sMonoDynamic; }
            set
            {
                lock (_locker)
                {
                    _sMonoDynamic = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SMonoDynamic)));
                }
            }
        }

        public string SMonoDefault
        {
            get { return _sMonoDefault; }
            set
            {
                lock (_locker)
                {
                    _sMonoDefault = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SMonoDefault)));
                }
            }
        }

        public string SMonoPhoto
        {
            get { return _sMonoPhoto; }
            set
            {
                lock (_locker)
                {
                    _sMonoPhoto = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SMonoPhoto)));
                }
            }
        }

        public string SMonoPresentation
        {
            get { return _sMonoPresentation; }
            set
            {
                lock (_locker)
                {
                    _sMonoPresentation = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SMonoPresentation)));
                }
            }
        }

        public string SStereoReal
        {
            get { return _sStereoReal; }
            set
            {
                lock (_locker)
                {
                    _sStereoReal = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SStereoReal)));
                }
            }
        }

        public string SStereoDynamic
        {
            get { return _sStereoDynamic; }
            set
            {
                lock (_locker)
                {
                    _sStereoDynamic = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SStereoDynamic)));
                }
            }
        }

        public string SViewModeSTATE
        {
            get { return _sViewModeSTATE; }
            set
            {
                lock (_locker)
                {
                    _sViewModeSTATE = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SViewModeSTATE)));
                }
            }
        }

        /// <summary>
        /// Replacing the collection notifies bindings but leaves SelectedGammaValue as it was and
        /// sends nothing.
        /// </summary>
        public ObservableCollection<string> GammaValues
        {
            get { return this._gammaValues; }
            set
            {
                lock (_locker)
                {
                    _gammaValues = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(GammaValues)));
                }
            }
        }

        /// <summary>
        /// Swapping this list sends no command and does not touch SelectedCTValue.
        /// </summary>
        public ObservableCollection<string> CTValues
        {
            get { return this._ctValues; }
            set
            {
                lock (_locker)
                {
                    _ctValues = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(CTValues)));
                }
            }
        }
        /// <summary>
        /// A null or empty selection sends nothing, nor does one made while the buttons are
        /// disabled (a send is running). Otherwise the buttons are disabled, the command goes to a
        /// thread-pool task and the setter returns before the device answers. Exceptions on that
        /// task are not seen here.
        /// </summary>
        public string SelectedGammaValue
        {
            get { return this._selectedGammaValue; }
            set
            {
                lock (_locker)
                {
                    _selectedGammaValue = value;

                    if (!string.IsNullOrEmpty(value) && ButtonEnabled)
                    {
                        ButtonEnabled = false;
                        // For a selection of 2.4, _commands is "gamma=2.4". Each call makes its
                        // own local, and the task's lambda captures it, so a later selection
                        // cannot alter what this task sends.
                        string _commands = "gamma=" + value;
                        logger.Info(string.Format("Processing command(s): {0}\n", _commands));

                        var fTask = new Task(() => processCommandsThread(_commands));
                        fTask.Start();
                    }
                    // The notification fires whether or not a command went out, so a selection
                    // made while busy still shows in the view.
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectedGammaValue)));
                }
            }
        }

        /// <summary>
        /// Unlike gamma, this sends on every assignment made while the buttons are enabled. A null
        /// or empty value produces the bare command "ct=".
        /// </summary>
        public string SelectedCTValue
        {
            get { return this._selectedCTValue; }
            set
            {
                lock (_locker)
                {
                    _selectedCTValue = value;

                    if (ButtonEnabled)
                    {
                        ButtonEnabled = false;
                        // A selection of cool yields "ct=cool", while an empty selection yields
                        // just "ct=".
                        string _commands = "ct=" + value;
                        logger.Info(string.Format("Processing command(s): {0}\n", _commands));

                        var fTask = new Task(() => processCommandsThread(_commands));
                        fTask.Start();
                    }

                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectedCTValue)));
                }
            }
        }

        public ObservableCollection<string> CommandDelayValues
        {
            get { return this._commandDelayValues; }
            set
            {
                lock (_locker)
                {
                    _commandDelayValues = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(CommandDelayValues)));
                }
            }
        }

        public string SelectedCommandDelay
        {
            get { return _selectedCommandDelay; }
            set
            {
                lock (_locker)
                {
                    _selectedCommandDelay = value;
                    // int.Parse throws on null or non-numeric text, after the field above has
                    // already been overwritten. A list entry of 250 sets CommandDelay to 250, but
                    // the value is dropped when MIBELIAConfig is null.
                    CommandDelay = int.Parse(_selectedCommandDelay);
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectedCommandDelay)));
                }
            }
        }

        #endregion

        public DelegateCommand<string> ClickOnButtonCommand { get { return _clickOnButtonCommand; } }
        /// <summary>
        /// Setting this raises no PropertyChanged, only the command's CanExecuteChanged.
        /// RaiseCanExecuteChanged posts that to the UI thread, which is what lets
        /// processCommandsThread set the flag from a background thread.
        /// </summary>
        public bool ButtonEnabled
        {
            get { return _buttonEnabled; }
            set
            {
                lock (_locker)
                {
                    _buttonEnabled = value;
                    if (_clickOnButtonCommand != null)
                        _clickOnButtonCommand.RaiseCanExecuteChanged();
                }
            }
        }


        /// <summary>
        /// Runs on a thread-pool task and occupies it for the whole exchange: the link call runs on
        /// a new Thread that is joined immediately, then the answers are read from the same link.
        /// CommunicationMethod is read once per switch, so it has to stay unchanged between the
        /// two.
        /// </summary>
        void processCommandsThread(string commands)
        {
            if (commands == null)
                return;
            if (mibeliaToSanyo == null && mibeliaToSeemile == null && mibeliaToViewsonic == null && mibeliaToBenq == null)
                return;

            Thread fT = null;
            // The switch sorts the enum values into four groups, one per link object. For the last
            // group the call is HandleCommandList rather than processCommand.
            switch (MIBELIAConfig.CommunicationMethod)
            {
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_Serial:
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_Serial_ON_FF:
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_2Serials:
                    {
                        fT = new Thread(() => mibeliaToSanyo.processCommand(commands));
                        break;
                    }
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_TCP:
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_TCPLite:
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_TCPLite_POWER:
                    {
                        fT = new Thread(() => mibeliaToSeemile.processCommand(commands));
                        break;
                    }
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_Viewsonic_Serial:
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_Viewsonic_2Serials:
                    {
                        fT = new Thread(() => mibeliaToViewsonic.processCommand(commands));
                        break;
                    }
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_Serial_BENQ_V01:
                    {
                        fT = new Thread(() => mibeliaToBenq.HandleCommandList(commands));
                        break;
                    }
                // A method outside these cases leaves fT null and ends in the error branch below,
                // which logs and turns the buttons back on.
                default:
                    break;
            }

            if (fT == null)
            {
                logger.Error(string.Format("Error when creating the communication threads.\n\n"));
                ButtonEnabled = true;
                return;
            }
            fT.Start();
            // Join blocks this task until the link call returns, so getAnswers is called only
            // after the send has finished.
            fT.Join();

            List<Tuple<string, string>> fR = null;
            // This switch has to map each value to the same link as the one above; otherwise the
            // answers would come from a different object than the send.
            switch (MIBELIAConfig.CommunicationMethod)
            {
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_Serial:
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_Serial_ON_FF:
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_2Serials:
                    {
                        fR = mibeliaToSanyo.getAnswers();
                        break;
                    }
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_TCP:
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_TCPLite:
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_TCPLite_POWER:
                    {
                        fR = mibeliaToSeemile.getAnswers();
                        break;
                    }
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_Viewsonic_Serial:
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_Viewsonic_2Serials:
                    {
                        fR = mibeliaToViewsonic.getAnswers();
                        break;
                    }
                case MIBELIAConfiguration.CommunicationMethode.CommunicationMethode_Serial_BENQ_V01:
                    {
                        fR = mibeliaToBenq.getAnswers();
                        break;
                    }
                default:
                    break;
            }

            if (fR == null)
            {
                logger.Error("Error in reading the answers");
                return;
            }

            // Each pair is logged as a tab, an arrow, then "Item1: Item2". For example, a pair (x,
            // y) logs "--> x: y".
            foreach (var t in fR)
            {
                logger.Info(string.Format("\t --> {0}: {1} \n", t.Item1, t.Item2));
            }
            logger.Info($"Finished.\n\n");
            // The buttons are re-enabled here and where the send fails above.
            ButtonEnabled = true;
        }


        /// <summary>
        /// Joins with single spaces, so {p1, p2, p3} gives "p1 p2 p3". One element is returned
        /// unchanged, and null or empty input gives an empty string, which ProcessCommandSequence
        /// treats as nothing to send. Elements are neither trimmed nor split.
        /// </summary>
        private string stringArrayToSingleString(List<string> sa)
        {
            if (sa == null)
                return string.Empty;

            // Aggregate without a seed throws on an empty sequence, which is why the counts are
            // tested before it is called.
            if (sa.Count > 1)
                return sa.Aggregate((a, b) => a + " " + b);
            else if (sa.Count == 1)
                return sa[0];

            return string.Empty;
        }

        /// <summary>
        /// Maps a pressed button's caption to its configured command list and sends it in the
        /// background. The ifs have no else, so every comparison runs and the last match wins. An
        /// unknown caption, or a list that is empty or null, sends nothing and enables the buttons
        /// again.
        /// </summary>
        private void ProcessCommandSequence(string buttonContent)
        {
            // Cleared first so that CanExecute refuses a second press. Every path below either
            // starts a task, whose processCommandsThread sets the flag back, or sets it to true
            // itself.
            ButtonEnabled = false;
            lock (_locker)
            {
                string _commands = string.Empty;
                // MIBELIAConfig has to be non-null here. A matched caption whose list is null or
                // empty leaves _commands empty, so nothing is sent.
                if (buttonContent == SPowerON)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsPOWERON);
                if (buttonContent == SPowerOFF)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsPOWEROFF);
                if (buttonContent == SPowerSTATE)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsGETPOWERSTATE);
                if (buttonContent == SBootCMDs)
                    _commands = stringArrayToSingleString(MIBELIAConfig.PowerONCommands);
                if (buttonContent == S3DON)
                    _commands = stringArrayToSingleString(MIBELIAConfig.Cmds3DON);
                if (buttonContent == S3DOFF)
                    _commands = stringArrayToSingleString(MIBELIAConfig.Cmds3DOFF);
                if (buttonContent == S3DSTATE)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsGETSTEREOMODE);
                if (buttonContent == SBlankON)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsBLANK);
                if (buttonContent == SBlankOFF)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUNBLANK);
                if (buttonContent == SBlankSTATE)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsGETBLANKSTATE);
                if (buttonContent == SEcoON)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsLAMPMODEECO);
                if (buttonContent == SEcoOFF)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsLAMPMODENORMAL);
                if (buttonContent == SEcoSTATE)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsGETLAMPMODE);
                if (buttonContent == SMonoReal)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsMONOREAL);
                if (buttonContent == SMonoDynamic)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsMONODYNAMIC);
                if (buttonContent == SMonoDefault)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsMONODEFAULT);
                if (buttonContent == SMonoPhoto)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsMONOPHOTO);
                if (buttonContent == SMonoPresentation)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsMONOPRESENTATION);
                if (buttonContent == SStereoReal)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsSTEREOREAL);
                if (buttonContent == SStereoDynamic)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsSTEREODYNAMIC);
                if (buttonContent == SViewModeSTATE)
                {
                    // Both lists are copied into one before joining. The List constructor and
                    // Concat throw if either list is null, unlike the single-list branches, which
                    // simply yield an empty string.
                    var ca = new List<string>(MIBELIAConfig.CmdsGETSTEREOMODE);
                    _commands = stringArrayToSingleString(ca.Concat(MIBELIAConfig.CmdsGETIMAGEMODE).ToList());
                }

                if (buttonContent == S3DFS)
                    _commands = stringArrayToSingleString(MIBELIAConfig.Cmds3DFS);
                if (buttonContent == S3DSBS)
                    _commands = stringArrayToSingleString(MIBELIAConfig.Cmds3DSBS);
                if (buttonContent == SVMVivid)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsVMVIVID);
                if (buttonContent == SVMGame)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsVMGAME);
                if (buttonContent == SVMMovie)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsVMVIDEO);
                if (buttonContent == SVMBrightest)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsVMBRIGHTEST);
                if (buttonContent == SVMUser)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsVMUSER);
                if (buttonContent == SVMState)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsVMSTATE);
                if (buttonContent == SUMBriInc)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUMBRIINC);
                if (buttonContent == SUMBriDec)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUMBRIDEC);
                if (buttonContent == SUMContInc)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUMCONTINC);
                if (buttonContent == SUMContDec)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUMCONTDEC);
                if (buttonContent == SUMSharpInc)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUMSHARPINC);
                if (buttonContent == SUMSharpDec)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUMSHARPDEC);
                if (buttonContent == SUMSatInc)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUMSATINC);
                if (buttonContent == SUMSatDec)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUMSATDEC);

                // The task captures the local _commands and runs outside this lock. When it later
                // sets ButtonEnabled, it waits for _locker like any other setter.
                if (!string.IsNullOrEmpty(_commands))
                {
                    logger.Info(string.Format("Processing command(s): {0}\n", _commands));
                    var fTask = new Task(() => processCommandsThread(_commands));
                    fTask.Start();
                }
                else
                    ButtonEnabled = true;

            }
        }
    }
}
