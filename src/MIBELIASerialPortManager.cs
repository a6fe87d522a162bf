using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO.Ports;

namespace mibelia
{
    /// <summary>
    /// Sorts the OS serial ports into per-device lists by probing each port, and raises the
    /// matching event when a list changes. The active*Ports lists hold the results and are
    /// replaced, not edited, when they change.
    /// </summary>
    internal class MIBELIASerialPortManager
    {
        #region Delegates, events, event - Handlers
        /// <summary>
        /// Event Handlers for specific device type
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void AVRListChangedEventhandler(object sender, EventArgs e);
        public event AVRListChangedEventhandler AVRChanged;

        public delegate void SanyoListChangedEventhandler(object sender, EventArgs e);
        public event SanyoListChangedEventhandler SanyoChanged;

        public delegate void VivitekListChangedEventhandler(object sender, EventArgs e);
        public event VivitekListChangedEventhandler VivitekChanged;

        public delegate void SeemileListChangedEventhandler(object sender, EventArgs e);
        public event SeemileListChangedEventhandler SeemileChanged;

        public delegate void ViewsonicListChangedEventhandler(object sender, EventArgs e);
        public event ViewsonicListChangedEventhandler ViewsonicChanged;
        #endregion

        #region Communication methods
        /// <summary>
        /// Values of MIBELIAConfiguration.CommunicationMethod. They select how the power-check
        /// command is framed in the constructor.
        /// </summary>
        private const int CommunicationPortSanyo = 0;
        private const int CommunicationPortSanyo2011 = 1;
        private const int CommunicationPortSanyo2014 = 2;
        private const int CommunicationPortVivitek = 3;
        private const int CommunicationPortVivitek2012 = 4;
        private const int CommunicationPortVivitek2014 = 5;
        private const int CommunicationPortViewsonic = 6;
        private const int CommunicationNetwork = 7;
        #endregion

        #region (Protected) Variables
        /// <summary>
        /// List of connections per port
        /// </summary>
        private List<MIBELIAComConnection> labelConnections = new List<MIBELIAComConnection>();
        /// <summary>
        /// Port thread
        /// </summary>
        private List<Thread> labelThreads = new List<Thread>();
        #endregion

        #region Public Variables
        public List<string> allKnownPorts;
        public List<string> activeAVRPorts;
        public List<string> activeSanyoPorts;
        public List<string> activeVivitekPorts;
        public List<string> activeSeemilePorts;
        public List<string> activeViewsonicPorts;
        #endregion

        // Serialmanager
        private SerialPortManager serManager;
        // Object used for lock()
        private static readonly object _locker = new object();

        #region Port statistics
        // Port speed per device
        private int _AVRPortSpeed;
        private int _SanyoPortSpeed;
        private int _VivitekPortSpeed;
        private int _SeemilePortSpeed;
        private int _ViewsonicPortSpeed;

        // Timeout per devices
        private int _AVRTimeOut;
        private int _SanyoTimeout;
        private int _VivitekTimeout;
        private int _SeemileTimeout;
        private int _ViewsonicTimeout;

        /// <summary>
        /// Command string used for checking power state for Seemile
        /// </summary>
        private string _powerCheckCommand;
        #endregion

        /// <summary>
        /// Class object
        /// </summary>
        private mibelia.LogBase.Logger logger;

        #region Class Methods
        public MIBELIASerialPortManager(MIBELIAConfiguration mibeliaConfig, mibelia.LogBase.Logger extlogger)
        {
            // Instantiate class elements
            logger = extlogger;
            logger.Info("Initializing SerialPortManager ...\n\n");

            allKnownPorts = new List<string>();
            activeAVRPorts = new List<string>();
            activeSanyoPorts = new List<string>();
            activeVivitekPorts = new List<string>();
            activeSeemilePorts = new List<string>();
            activeViewsonicPorts = new List<string>();

            // Read communication parameters from settings file
            _AVRPortSpeed = mibeliaConfig.AVRPortSpeed;
            _AVRTimeOut = mibeliaConfig.AVRTimeOut;

            // AVR has its own speed and timeout. All other device types share the general serial
            // settings.
            _SanyoPortSpeed = mibeliaConfig.SerialSpeed;
            _SanyoTimeout = mibeliaConfig.SerialTimeout;

            _VivitekPortSpeed = mibeliaConfig.SerialSpeed;
            _VivitekTimeout = mibeliaConfig.SerialTimeout;

            _SeemilePortSpeed = mibeliaConfig.SerialSpeed;
            _SeemileTimeout = mibeliaConfig.SerialTimeout;

            _ViewsonicPortSpeed = mibeliaConfig.SerialSpeed;
            _ViewsonicTimeout = mibeliaConfig.SerialTimeout;

            // Requires CmdsGETPOWERSTATE to hold at least one entry; only the first is used for
            // probing.
            _powerCheckCommand = mibeliaConfig.CmdsGETPOWERSTATE[0];
            switch (mibeliaConfig.CommunicationMethod)
            {
                case CommunicationPortSanyo:
                case CommunicationPortSanyo2011:
                case CommunicationPortSanyo2014:
                    // Framed as CR, '*', command, '#', CR. For a command "X" the probe sends
                    // "\r*X#\r".
                    _powerCheckCommand = "\r*" + _powerCheckCommand + "#\r";
                    break;

                case CommunicationPortVivitek:
                case CommunicationPortVivitek2012:
                case CommunicationPortVivitek2014:
                    if (mibeliaConfig.NewSeemileCommandSet==0)
                    {
                        // The '!' is appended only when missing, so a configured command already
                        // ending in '!' is not doubled.
                        if (!_powerCheckCommand.EndsWith("!"))
                            _powerCheckCommand += "!";
                    }
                    else
                    {
                        _powerCheckCommand = "\r*" + _powerCheckCommand + "#\r";
                    }
                    break;

                // Viewsonic, network and any unlisted method send the configured command
                // unchanged.
                case CommunicationPortViewsonic:
                    break;

                case CommunicationNetwork:
                    break;
            }

            // Instantiate port manager
            serManager = new SerialPortManager();
            // Listen to port change event
            serManager.Changed += new SerManagerChangedEventHandler(SerPortsHaveChanged);

            logger.Info("Initialization of SerialPortManager completed.\n\n");
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~MIBELIASerialPortManager()
        {
            // Only the threads of the latest probe pass are held here, because each pass replaces
            // labelThreads.
            if (labelThreads.Count > 0)
            {
                for (int i = 0; i < labelThreads.Count; i++)
                {
                    labelThreads[i].Abort();
                }
            }
        }

        /// <summary>
        /// Delegates to the inner manager. Probing itself happens in SerPortsHaveChanged when that
        /// manager reports a change.
        /// </summary>
        public void DiscoverSerialDevices()
        {
            serManager.DiscoverSerialDevices();
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Inform that AVR list changed
        /// </summary>
        /// <param name="e">The event data</param>
        private void FireAVRChange(EventArgs e)
        {
            // Check if anyone is listening and invoke event.
            if (AVRChanged != null)
                AVRChanged(this, e);
        }

        /// <summary>
        /// Inform that Sanyo list changed
        /// </summary>
        /// <param name="e">The event data</param>
        private void FireSanyoChange(EventArgs e)
        {
            // Check if anyone is listening and invoke event.
            if (SanyoChanged != null)
                SanyoChanged(this, e);
        }

        /// <summary>
        /// Inform that Vivitek list changed
        /// </summary>
        /// <param name="e">The event data</param>
        private void FireVivitekChange(EventArgs e)
        {
            // Check if anyone is listening and invoke event.
            if (VivitekChanged != null)
                VivitekChanged(this, e);
        }

        /// <summary>
        /// Inform that Seemile list changed
        /// </summary>
        /// <param name="e">The event data</param>
        private void FireSeemileChange(EventArgs e)
        {
            // Check if anyone is listening and invoke event.
            if (SeemileChanged != null)
                SeemileChanged(this, e);
        }

        /// <summary>
        /// Inform that Viewsonic list changed
        /// </summary>
        /// <param name="e">The event data</param>
        private void FireViewsonicChange(EventArgs e)
        {
            // Check if anyone is listening and invoke event.
            if (ViewsonicChanged != null)
                ViewsonicChanged(this, e);
        }

        #endregion

        #region Port pingpong methods
        /// <summary>
        /// Searches for an element is a list
        /// </summary>
        /// <param name="l">The list</param>
        /// <param name="s">The element to search for</param>
        /// <returns></returns>
        private bool searchInList(List<string> l, string s)
        {
            // The match is ordinal and case-sensitive, so "com3" does not match "COM3".
            for (int i = 0; i < l.Count; i++)
                if (l[i] == s) return true;
            return false;
        }

        /// <summary>
        /// Checks ports have used to work succesfully with
        /// </summary>
        /// <param name="newOSPortList">Parameter sent by reference</param>
        /// <param name="newAVRPortList">Parameter sent by reference</param>
        /// <param name="newSanyoPortList">Parameter sent by reference</param>
        /// <param name="newVivitekPortList">Parameter sent by reference</param>
        /// <param name="newSeemilePortList">Parameter sent by reference</param>
        /// <param name="newViewsonicPortList">Parameter sent by reference</param>
        private void keepKnownPorts(ref List<string> newOSPortList,
            ref List<string> newAVRPortList, ref List<string> newSanyoPortList, ref List<string> newVivitekPortList,
            ref List<string> newSeemilePortList, ref List<string> newViewsonicPortList
        )
        {
            // Ports that were active before keep their device type and are not probed again.
            foreach (string s in newOSPortList)
                if (searchInList(activeAVRPorts, s)) newAVRPortList.Add(s); // if port s was already active add it to the AVR list
            // Removal runs in a separate loop because changing newOSPortList while iterating it
            // would throw.
            foreach (string s in newAVRPortList)
                newOSPortList.Remove(s); // remove the port from the OS port list, so no further tests on it

            // Order matters: a port listed as active for two types goes to whichever type is
            // checked first, AVR before Sanyo and so on.
            foreach (string s in newOSPortList)
                if (searchInList(activeSanyoPorts, s)) newSanyoPortList.Add(s); // if port s was already active add it to the Sanyo list
            foreach (string s in newSanyoPortList)
                newOSPortList.Remove(s); // remove the port from the OS port list, so no further tests on it

            // now do the port for Vivitek just like AVR and Sanyo
            foreach (string s in newOSPortList)
                if (searchInList(activeVivitekPorts, s)) newVivitekPortList.Add(s); // if port s was already active add it to the Vivitek list
            foreach (string s in newVivitekPortList)
                newOSPortList.Remove(s); // remove the port from the OS port list, so no further tests on it

            // now do the port for Seemile just like AVR and Sanyo and Vivitek
            foreach (string s in newOSPortList)
                if (searchInList(activeSeemilePorts, s)) newSeemilePortList.Add(s); // if port s was already active add it to the Seemile list
            foreach (string s in newSeemilePortList)
                newOSPortList.Remove(s); // remove the port from the OS port list, so no further tests on it

            // now do the port for Viewsonic just like AVR|Sanyo|Vivitek|Seemile
            foreach (string s in newOSPortList)
                if (searchInList(activeViewsonicPorts, s)) newViewsonicPortList.Add(s); // if port s was already active add it to the Viewsonic list
            foreach (string s in newViewsonicPortList)
                newOSPortList.Remove(s); // remove the port from the OS port list, so no further tests on it
        }

        /// <summary>
        /// Creates the adequate connection to test communication
        /// </summary>
        /// <param name="newOSPortList">Parameter sent by reference</param>
        /// <param name="newAVRPortList">Parameter sent by reference</param>
        private void labelAVRPorts(ref List<string> newOSPortList, ref List<string> newAVRPortList)
        {
            // Fresh lists for each pass; the connections and threads of the previous pass are
            // dropped.
            labelConnections = new List<MIBELIAComConnection>();
            labelThreads = new List<Thread>();
            foreach (string s in newOSPortList)
            {
                MIBELIAComConnection conn = new MIBELIAComConnection(s, _AVRPortSpeed, _AVRTimeOut, Parity.None, 8, StopBits.One);
                labelConnections.Add(conn);
                logger.Info(String.Format("  --> Checking port {0} for AVR ... \n", s));
                // Create new thread to do the request
                Thread thread = new Thread(new ThreadStart(() => conn.checkForAVRConnection()));
                labelThreads.Add(thread);
                thread.Start();
            }
            // wait for all the threads to terminate
            foreach (Thread th in labelThreads) th.Join();

            // for each pair check that the response from the connected device is the expected one
            // if the device is of the correct type assign the port to that device type list (instead of the OS port list)
            foreach (MIBELIAComConnection conn in labelConnections)
                if (conn.IsAVRConnection)
                {
                    // Removing here does not disturb the loop, since the loop iterates
                    // labelConnections and not newOSPortList.
                    newOSPortList.Remove(conn.port);
                    newAVRPortList.Add(conn.port);
                }
        }

        /// <summary>
        /// Creates the adequate connection to test communication
        /// </summary>
        /// <param name="newOSPortList">Parameter sent by reference</param>
        /// <param name="newSanyoPortList">Parameter sent by reference</param>
        private void labelSanyoPorts(ref List<string> newOSPortList, ref List<string> newSanyoPortList)
        {
            labelConnections = new List<MIBELIAComConnection>();
            labelThreads = new List<Thread>();
            foreach (string s in newOSPortList)
            {
                // Uses a fixed 1000 ms probe timeout, not the configured Sanyo timeout.
                MIBELIAComConnection conn = new MIBELIAComConnection(s, _SanyoPortSpeed, 1000, Parity.None, 8, StopBits.One);
                labelConnections.Add(conn);
                logger.Info(String.Format("  --> Checking port {0} for Sanyo / Panasonic / Canon ... \n", s));
                // Create new thread to do the request
                Thread thread = new Thread(new ThreadStart(() => conn.checkForSanyoConnection()));
                labelThreads.Add(thread);
                thread.Start();
            }
            foreach (Thread th in labelThreads) th.Join();
            // for each pair check that the response from the connected device is the expected one
            // if the device is of the correct type assign the port to that device type list (instead of the OS port list)
            foreach (MIBELIAComConnection conn in labelConnections)
                if (conn.IsSanyoConnection)
                {
                    newOSPortList.Remove(conn.port);
                    newSanyoPortList.Add(conn.port);
                }
        }

        /// <summary>
        /// Creates the adequate connection to test communication
        /// </summary>
        /// <param name="newOSPortList">Parameter sent by reference</param>
        /// <param name="newVivitekPortList">Parameter sent by reference</param>
        private void labelVivitekPorts(ref List<string> newOSPortList, ref List<string> newVivitekPortList)
        {
            labelConnections = new List<MIBELIAComConnection>();
            labelThreads = new List<Thread>();
            foreach (string s in newOSPortList)
            {
                MIBELIAComConnection conn = new MIBELIAComConnection(s, _VivitekPortSpeed, 1000, Parity.None, 8, StopBits.One);
                labelConnections.Add(conn);
                logger.Info(String.Format("  --> Checking port {0} for Vivitek ... \n", s));
                // Create new thread to do the request
                Thread thread = new Thread(new ThreadStart(() => conn.checkForVivitekConnection()));
                labelThreads.Add(thread);
                thread.Start();
            }
            foreach (Thread th in labelThreads) th.Join();
            // for each pair check that the response from the connected device is the expected one
            // if the device is of the correct type assign the port to that device type list (instead of the OS port list)
            foreach (MIBELIAComConnection conn in labelConnections)
                if (conn.IsVivitekConnection)
                {
                    newOSPortList.Remove(conn.port);
                    newVivitekPortList.Add(conn.port);
                }
        }

        /// <summary>
        /// Creates the adequate connection to test communication
        /// </summary>
        /// <param name="newOSPortList">Parameter sent by reference</param>
        /// <param name="newSeemilePortList">Parameter sent by reference</param>
        private void labelSeemilePorts(ref List<string> newOSPortList, ref List<string> newSeemilePortList)
        {
            labelConnections = new List<MIBELIAComConnection>();
            labelThreads = new List<Thread>();
            foreach (string s in newOSPortList)
            {
                // Seemile and Viewsonic probes use a fixed 500 ms timeout and the framed
                // power-check command from the constructor.
                MIBELIAComConnection conn = new MIBELIAComConnection(s, _SeemilePortSpeed, 500, Parity.None, 8, StopBits.One);
                labelConnections.Add(conn);
                logger.Info(String.Format("  --> Checking port {0} for Seemile ... \n", s));
                // Create new thread to do the request
                Thread thread = new Thread(new ThreadStart(() => conn.checkForSeemileConnection(_powerCheckCommand)));
                labelThreads.Add(thread);
                thread.Start();
            }
            foreach (Thread th in labelThreads) th.Join();
            // for each pair check that the response from the connected device is the expected one
            // if the device is of the correct type assign the port to that device type list (instead of the OS port list)
            foreach (MIBELIAComConnection conn in labelConnections)
                if (conn.IsSeemileConnection)
                {
                    newOSPortList.Remove(conn.port);
                    newSeemilePortList.Add(conn.port);
                }
        }

        /// <summary>
        /// Creates the adequate connection to test communication
        /// </summary>
        /// <param name="newOSPortList">Parameter sent by reference</param>
        /// <param name="newViewsonicPortList">Parameter sent by reference</param>
        private void labelViewsonicPorts(ref List<string> newOSPortList, ref List<string> newViewsonicPortList)
        {
            labelConnections = new List<MIBELIAComConnection>();
            labelThreads = new List<Thread>();
            foreach (string s in newOSPortList)
            {
                MIBELIAComConnection conn = new MIBELIAComConnection(s, _ViewsonicPortSpeed, 500, Parity.None, 8, StopBits.One);
                labelConnections.Add(conn);
                logger.Info(String.Format("  --> Checking port {0} for Viewsonic ... \n", s));
                // Create new thread to do the request
                Thread thread = new Thread(new ThreadStart(() => conn.checkForViewsonicConnection(_powerCheckCommand)));
                labelThreads.Add(thread);
                thread.Start();
            }
            foreach (Thread th in labelThreads) th.Join();
            // for each pair check that the response from the connected device is the expected one
            // if the device is of the correct type assign the port to that device type list (instead of the OS port list)
            foreach (MIBELIAComConnection conn in labelConnections)
                if (conn.IsViewsonicConnection)
                {
                    newOSPortList.Remove(conn.port);
                    newViewsonicPortList.Add(conn.port);
                }
        }

        /// <summary>
        /// Compares two port lists and informs on which are the differences
        /// </summary>
        /// <param name="oldList">First parameter</param>
        /// <param name="newList">Second parameter</param>
        /// <returns>True if any difference is found</returns>
        private bool listHasChanged(List<string> oldList, List<string> newList)
        {
            // get the differences and store them on two different lists
            List<string> oldListExceptNew = oldList.Except(newList).ToList();
            // Set comparison, so order and duplicates are ignored. With old {COM1, COM3} and new
            // {COM3, COM4}, it logs "+ COM4" and "- COM1" and returns true.
            List<string> newListExceptOld = newList.Except(oldList).ToList();

            // check which port are missing in the old whether new ports where added
            if (newListExceptOld.Any() || oldListExceptNew.Any())
            {
                foreach (string s in newListExceptOld)
                    logger.Info(String.Format("\t + {0}\n", s));
                foreach (string s in oldListExceptNew)
                    logger.Info(String.Format("\t - {0}\n", s));
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Inspects a newly detected port list looking for Seemile, Viewsonic, AVR, Sanyo and
        /// Vivitek devices and announces every device list that has changed
        /// </summary>
        /// <param name="newOSPortList">1st parameter by reference</param>
        /// <param name="newAVRPortList">2nd parameter by reference</param>
        /// <param name="newSanyoPortList">3rd parameter by reference</param>
        /// <param name="newVivitekPortList">4th parameter by reference</param>
        /// <param name="newSeemilePortList">5th parameter by reference</param>
        /// <param name="newViewsonicPortList">6th parameter by reference</param>
        private void inspectNewPorts(ref List<string> newOSPortList,
            ref List<string> newAVRPortList, ref List<string> newSanyoPortList, ref List<string> newVivitekPortList,
            ref List<string> newSeemilePortList, ref List<string> newViewsonicPortList
        )
        {
            // now look for ports corresponding to Seemile
            labelSeemilePorts(ref newOSPortList, ref newSeemilePortList);
            // have the Seemile ports changed ?
            if (listHasChanged(activeSeemilePorts, newSeemilePortList))
            {
                // call everybody to announce the Seemile list has changed ...
                activeSeemilePorts = newSeemilePortList;
                // The active list was replaced just above, so handlers already see the new list.
                FireSeemileChange(EventArgs.Empty);
            }

            // now look for ports corresponding to Viewsonic
            labelViewsonicPorts(ref newOSPortList, ref newViewsonicPortList);
            // have the Viewsonic ports changed ?
            if (listHasChanged(activeViewsonicPorts, newViewsonicPortList))
            {
                // call everybody to announce the Viewsonic list has changed ...
                activeViewsonicPorts = newViewsonicPortList;
                FireViewsonicChange(EventArgs.Empty);
            }

            // now look for ports corresponding to AVR
            labelAVRPorts(ref newOSPortList, ref newAVRPortList);
            // have the AVR ports changed ?
            if (listHasChanged(activeAVRPorts, newAVRPortList))
            {
                // call everybody to announce the AVR list has changed ...
                activeAVRPorts = newAVRPortList;
                FireAVRChange(EventArgs.Empty);
            }

            // now look for ports corresponding to Sanyo
            labelSanyoPorts(ref newOSPortList, ref newSanyoPortList);
            // have the Sanyo ports changed ?
            if (listHasChanged(activeSanyoPorts, newSanyoPortList))
            {
                // call everybody to announce the Sanyo list has changed ...
                activeSanyoPorts = newSanyoPortList;
                FireSanyoChange(EventArgs.Empty);
            }

            // now look for ports corresponding to Vivitek
            labelVivitekPorts(ref newOSPortList, ref newVivitekPortList);
            // have the Vivitek ports changed ?
            if (listHasChanged(activeVivitekPorts, newVivitekPortList))
            {
                // call everybody to announce the Vivitek list has changed ...
                activeVivitekPorts = newVivitekPortList;
                FireVivitekChange(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Event Handler - informs for app needs to be updated (when port changes originally comes from OS_Manager)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SerPortsHaveChanged(object sender, EventArgs e)
        {
            // prevent multiple accesses to method
            lock (_locker)
            {
                // Everything below, including the change events, runs inside the lock, so a second
                // port change waits until probing finishes.
                logger.Info("PortManager has detected that the list of hardware serial ports has changed.\n");

                // get the new list of serial ports detected by the OS
                List<string> newOSPortList = new List<string>();
                // Copied into a new list because the probe steps remove entries from it.
                foreach (string x in serManager.SerialPorts)
                    newOSPortList.Add(x);
                logger.Info("  --> OS COM ports: ", newOSPortList);

                // Now inspect the new serial list looking for specific devices; an empty list too,
                // so that the devices unplugged last leave their lists
                {
                    logger.Info("  --> Inspecting the list... \n");
                    // An exception partway through leaves any lists already replaced in this pass
                    // in place; types not yet reached keep their old lists.
                    try
                    {
                        // declare specific serial port lists
                        List<string> newAVRPortList = new List<string>();
                        List<string> newSanyoPortList = new List<string>();
                        List<string> newVivitekPortList = new List<string>();
                        List<string> newSeemilePortList = new List<string>();
                        List<string> newViewsonicPortList = new List<string>();

                        // PingPong: fist look for active ports to keep them active asap
                        keepKnownPorts(ref newOSPortList,
                            ref newAVRPortList, ref newSanyoPortList, ref newVivitekPortList,
                            ref newSeemilePortList, ref newViewsonicPortList);

                        // Then try to open non active ports looking for known devices
                        inspectNewPorts(ref newOSPortList,
                            ref newAVRPortList, ref newSanyoPortList, ref newVivitekPortList,
                            ref newSeemilePortList, ref newViewsonicPortList);
                    }
                    catch (Exception ex)
                    { logger.Error(String.Format("  ! Exception while searching for connected AVRs: {0} . \n", ex.Message)); }
                }
                logger.Info("Portmanager is ready. \n\n");
            }
        }
        #endregion
    }
}
