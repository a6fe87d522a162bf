using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;

using mibelia.LogBase;

namespace mibelia
{
    public class MIBELIAConfiguration // Geraeteabhaengig !!!
    {
        private Logger logger;

        // read commands
        public string CmdsViewModeQuery { get => "3d=? appmod=? lampcustom=? white=? gamma=? ct=? BC=?"; }



        /// <summary>
        /// Read from the "DummyMode" key. The default is 0.
        /// </summary>
        public int DummyMode { get; set; } //if 1, the socket server responds always with "OK"

        //ggf. für Ugrcam
        public int Threshold { get; set; }
        /// <summary>
        /// This is a fixed getter with no setter. No config key can change it.
        /// </summary>
        public int MaxLogSize { get => 1000; } //max lines of the log before it wraps around to first line. Not read from config file!

        //communication methods
        public int CommunicationMethod { get; set; } //What type of connection does the sender-application want and with what protocol?
                                                     //0: Socket, no encription, simple statings, used for viewsonic
                                                     //1: Socket, no encription, list of commands in from config file, used for BenQ and defaults to viewsonic
                                                     //2: Socket, AES encyrption with local IP. Stateless.

        /// <summary>
        /// Values of CommunicationMethod, usable as case labels.
        /// </summary>
        public static class CommunicationMethode
        {
            // Sanyo
            public const int CommunicationMethode_Serial = 0;
            public const int CommunicationMethode_Serial_ON_FF = 1;
            public const int CommunicationMethode_2Serials = 2;
            // Seemile
            public const int CommunicationMethode_TCP = 3;
            public const int CommunicationMethode_TCPLite = 4;
            public const int CommunicationMethode_TCPLite_POWER = 5;
            // ViewSonic
            public const int CommunicationMethode_Viewsonic_Serial = 6;
            public const int CommunicationMethode_Viewsonic_2Serials = 7;
            // BenQ
            public const int CommunicationMethode_Serial_BENQ_V01 = 9;
        }

        public int NewSeemileCommandSet { get; set; } //What command do we need to switch on the projector? currently used only by C# version (May-2020)
                                                      //0: pow off (Seiko version)
                                                      //1: 0B 09 01 (Seemile version)

        //input connections
        public string LocalIP { get; set; }
        /// <summary>
        /// Default 30000. Key "LocalPort".
        /// </summary>
        public int LocalPort { get; set; } //Server port to receive data


        /// <summary>
        /// Default 0. Key "LocalAVRPort".
        /// </summary>
        public int LocalArduinoPort { get; set; } //Server port for arduino to receive data from, and send commands to projector
        /// <summary>
        /// Default 30002. Key "LocalStatePort".
        /// </summary>
        public int LocalStatePort { get; set; } // TCP Server to pass information
        /// <summary>
        /// Default 0. Key "LocalSnakePort".
        /// </summary>
        public int SnakeServerPort { get; set; } //Snake server port

        //beamer com options
        //benq general
        public string Pin { get; set; } //if the projector has a PIN set, it will be stored here
                                        // is implemented by the current version but currently not used. (May-2020)


        //Projector Serial ports (BENQ, RS232, always only one)
        public List<String> BeamerSerialPorts { get; set; } //Projector Serial Ports [COMx]
        /// <summary>
        /// This is set only in setDefaults, to an empty list. No file key reads it.
        /// </summary>
        public List<String> DynamicBeamerSerialPorts { get; set; } //Used for the dynamic serial port scan
        //                                                           // is implemented by the current version but currently not used. (May-2020)


        //projector ip:port (BENQ) are stored in one list!
        public List<String> BeamerIPs { get; set; } //BENQ TCP-IP:Port (each module once) [IP:Port,IP:Port,...]
        /// <summary>
        /// Default 8000. Key "BeamerTCPPort".
        /// </summary>
        public int BeamerTCPPort { get; set; } //Viewsonic 226 & Benq Port (int as only port for benq is possible)
        //                                     // BeamerIPs and beamerTCPPort are implemented by the current version but
        //                                     // currently not used. (May-2020)

        // Arduino
        // ArduCom! (always via Serial)
        public int AVRCommunicationMethod { get; set; } //Communication to AVR is allways with text without ancryption via serial
        //0: Serial: only defined ports
        //1: Serial: Autoscan serial  
        //2: Dynamic: send by server incl. portwitch
        public List<String> DynamicAVRPorts { get; set; } //Used for dynamic port and port scanner
        //                                               // is implemented by the current version but currently not used. (May-2020)
        public List<String> AVRPorts { get; set; } //Arduino Serial Ports [COM1,COM2,COM3]
        /// <summary>
        /// Default 9600. Key "AVRSpeed".
        /// </summary>
        public int AVRPortSpeed { get; set; } //Baudrate for Serial Port  [9600]
        /// <summary>
        /// Default 6000. Key "AVRTimeOut".
        /// </summary>
        public int AVRTimeOut { get; set; } //Response Timeout for TCP-Connection in ms
        //                                  // not implemented yet by the current version. (May-2020)

        // ArduCom end

        public int SerialSpeed { get; set; } //Baudrate for Serial Port  [19200]
        /// <summary>
        /// Default 6000. Key "SerialTimeout".
        /// </summary>
        public int SerialTimeout { get; set; } //Response Timeout for TCP-Connection in ms
        /// <summary>
        /// Default 8. Key "SerialDataBits".
        /// </summary>
        public int SerialDataBits { get; set; } //Data Bits for Serial Port  [8]
        /// <summary>
        /// Default Parity.None. Key "SerialParity". Unknown names keep the previous value.
        /// </summary>
        public Parity SerialParity { get; set; } //Parity for Serial Port  [None, Even, Mark, Odd, Space]
        /// <summary>
        /// Default StopBits.One. Key "SerialStopBits". Unknown names keep the previous value.
        /// </summary>
        public StopBits SerialStopBits { get; set; } //Stop Bits for Serial Port  [One, None, OnePointFive, Two]


        // general timings
        public int StreamTimeout { get; set; } //Stream read timeout
        /// <summary>
        /// Default 10000 ms. Key "PowerONDelay".
        /// </summary>
        public int PowerONDelay { get; set; } //Time to discard[ms] after projector powerup(it won't accept command for this time after poweron)

        // Benq specific timings
        public int CommandDelay { get; set; } //Wait[ms] after each command (multi-command only)
        /// <summary>
        /// Default 5000 ms. Key "ReadTimeout".
        /// </summary>
        public int ReadTimeout { get; set; } //Time to wait for a complete response before reading after POWER ON
        public int KeepAlive { get; set; } //Test Enviroment only [0]
        /// <summary>
        /// Default 5. Key "Repeats".
        /// </summary>
        public int Repeats { get; set; } // How many repeats for a command? used (May-2020) by the cpp-version

        /// <summary>
        /// Default 0. Key "Timekeeping".
        /// </summary>
        public int Timekeeping { get; set; } //Not yet implemented
                                             //0: No, do nothing with time
                                             //1: Yes, set apropiate time if !UGRCAM when projector is powered
                                             //2: Yes, get time from projector to force synchroniztion

        //commands
        //boot strings (sequentially) after projector powers up. Make sure to use ^m (CR) at the end of a command.
        public List<String> InitCommands { get; set; }


        //dynamic load
        public List<String> CmdsUSELESS { get; set; }
        public List<String> CmdsPOWERON { get; set; }
        public List<String> CmdsPOWEROFF { get; set; }
        public List<String> CmdsGETPOWERSTATE { get; set; }
        public List<String> CmdsHDMI { get; set; }
        public List<String> CmdsBLANK { get; set; }
        public List<String> CmdsUNBLANK { get; set; }
        public List<String> CmdsGETBLANKSTATE { get; set; }
        public List<String> CmdsIMAGEREAL { get; set; }
        public List<String> CmdsSTATUSREAD { get; set; }
        public List<String> CmdsLAMPMODENORMAL { get; set; }
        public List<String> CmdsLAMPMODEECO { get; set; }
        public List<String> CmdsGETLAMPMODE { get; set; }
        public List<String> Cmds3DON { get; set; }
        public List<String> Cmds3DNVIDIA { get; set; }
        public List<String> Cmds3DOFF { get; set; }
        public List<String> CmdsGETSTEREOMODE { get; set; }
        public List<String> Cmds3DSWAPEYES_ON { get; set; }
        public List<String> Cmds3DSWAPEYES_OFF { get; set; }
        public List<String> CmdsGET3DSWAPEYES { get; set; }
        public List<String> Cmds3DRESYNC { get; set; }

        /// <summary>
        /// The default holds seven commands and is replaced as a whole by the "PowerONCommands"
        /// key.
        /// </summary>
        public List<String> PowerONCommands { get; set; } //commands bundle for power on. Separated because the "ERROR" response is accepted to complete
                                                          //the command and is different for video commands.
                                                          //onpowerup   /pon/pon/pon/pon//hdmi/3d? fs         /blank off          /mute off       /gam 0      /pow? on      - /eot/eot/eot/eot

        //Mode change for presentation
        public List<String> CmdsMONOREAL { get; set; } //Pos=CmdsIMAGEREAL
        public List<String> CmdsMONODYNAMIC { get; set; } //Pos=CmdsIMAGEREAL + CmdsLAMPMODENORMAL (presentation Optional video 1..)
        public List<String> CmdsMONODEFAULT { get; set; } //Pos=CmdsIMAGEREAL
        public List<String> CmdsMONOPHOTO { get; set; } //Pos=CmdsIMAGEREAL
        public List<String> CmdsMONOPRESENTATION { get; set; } //Pos=CmdsIMAGEREAL + CmdsLAMPMODENORMAL (presentation Optional video 1..)

        public List<String> CmdsSTEREOREAL { get; set; } //Pos=CmdsIMAGEREAL
        public List<String> CmdsSTEREODYNAMIC { get; set; } //Pos=CmdsIMAGEREAL + CmdsLAMPMODENORMAL

        public List<String> CmdsDEFAULTMODE { get; set; } //cmd to switch to defaul mode for 3D and 2D, used in DVGrab pressentation

        //dynamic querry
        public List<String> CmdsGETIMAGEMODE { get; set; } //missing in Viewsonic always full response as 2d+3d and effective mode


        /// <summary>
        /// Default "ERROR". No file key sets it.
        /// </summary>
        public string ErrorCode { get; set; } //Wird nicht in der Configurations-Datei gespeichert! Wir immer hier vorgegeben?
        //                                          //Token der die Projektorrespons für Fehler überspringt

        public string RET_STRING_REAL { get; set; } //Return String Sielo(und nur Sielo) REAL, Ansonsten Fail!!
                                                    //Return String UGRCAM (und nur UGRCAM) DYNAMIC, Ansonsten auch Fail!!!
        public string RET_STRING_DYNAMIC { get; set; } //Wird nicht in der Configurations-Datei gespeichert! Wir immer hier vorgegeben?


        public string RET_STRING_3DNVIDIA { get; set; } //Wird nicht in der Configurations-Datei gespeichert! Wir immer hier vorgegeben?
        public string RET_STRING_3DOFF { get; set; } //Wird nicht in der Configurations-Datei gespeichert! Wir immer hier vorgegeben?



        //dynamic projector call for status (should be unique for each projector type)
        public List<String> Cmds3DFS { get; set; } //Answer projector DLP Link
        public List<String> Cmds3DSBS { get; set; } //answer projektor side by side

        public List<String> CmdsVMVIVID { get; set; } //vivid
        public List<String> CmdsVMGAME { get; set; } //game
        public List<String> CmdsVMVIDEO { get; set; } //vidio
        public List<String> CmdsVMBRIGHTEST { get; set; } //brightest
        public List<String> CmdsVMUSER { get; set; } //user1
        public List<String> CmdsVMSTATE { get; set; } // VM state

        //Viewsonic UM
        //Bri
        public List<String> CmdsUMBRIINC { get; set; } //Viewsonic UM Brigthness ++
        public List<String> CmdsUMBRIDEC { get; set; } //Viewsonic UM Brigthness --
        public List<String> CmdsUMBRIGET { get; set; } //Viewsonic UM Brigthness value
        //Cont
        public List<String> CmdsUMCONTINC { get; set; } //Viewsonic UM Contrast ++
        public List<String> CmdsUMCONTDEC { get; set; } //Viewsonic UM Contrast --
        public List<String> CmdsUMCONTGET { get; set; } //Viewsonic UM Contrast  value
        //Sharp
        public List<String> CmdsUMSHARPINC { get; set; } //Viewsonic UM Sharpness ++
        public List<String> CmdsUMSHARPDEC { get; set; } //Viewsonic UM Sharpness --
        public List<String> CmdsUMSHARPGET { get; set; } //Viewsonic UM Sharpness  value

        // in https://www.projectorcentral.com/Viewsonic_PG706W_Projector-Review.htm#reference_modes
        // more related to Colors of White

        //PG 706W, Preset Mode Factory Default Values Colors
        public List<String> CmdsPCOLRSET { get; set; }

        // https://www.viewsonic.com/cz_en/product/detail/library/OP_102195.html
        // should realte to ViVd options
        //Viewsonic UM
        public List<String> CmdsREDPLUS { get; set; } //OK 
        public List<String> CmdsREDMINUS { get; set; } //OK
        public List<String> CmdsGREENPLUS { get; set; } //OK
        public List<String> CmdsGREENMINUS { get; set; } //OK
        public List<String> CmdsBLUEPLUS { get; set; } //OK
        public List<String> CmdsBLUEMINUS { get; set; } //OK

        public List<String> CmdsUMSATINC { get; set; } //Viewsonic UM Saturation ++
        public List<String> CmdsUMSATDEC { get; set; } //Viewsonic UM Saturation --
        public List<String> CmdsUMSATGET { get; set; } //Viewsonic UM Saturation value

        public List<String> CmdsUMGAININC { get; set; } //Viewsonic UM gain ++
        public List<String> CmdsUMGAINDEC { get; set; } //Viewsonic UM gain --
        public List<String> CmdsUMGAINGET { get; set; } //Viewsonic UM gain value


        public List<String> CmdsUMHUEINC { get; set; } //Viewsonic UM TINT ++
        public List<String> CmdsUMHUEDEC { get; set; } //Viewsonic UM TINT --
        public List<String> CmdsUMHUEGET { get; set; } //Viewsonic UM TINT value

        public List<String> CmdsCOLRRESET { get; set; } //Used by Viewsonic and Benq (RGB Gain and Bias Reset)

        //Viewsonic UM - Gamma
        public List<String> GammaValues { get; set; } // "1.8 2.0 2.1 2.2 2.3 2.4 2.6 "dicom" "benq""
        // Viewsonic UM Color temperature
        public List<String> ColorTempValues { get; set; } //cool, normal, warm

        //GET States
        public List<String> CmdsUMGAMMAGET { get; set; } // Viewsonic UM Get Gamma Value
        public List<String> CmdsUMCTGET { get; set; } // Viewsonic UM Get Color Temperture value
        public List<String> CmdsUMBCGET { get; set; } // Viewsonic UM Get Balck color Value

        /// <summary>
        /// Read-only. Created once in setDefaults; no file key changes it.
        /// </summary>
        public MIBELIAViewsonicCMDs ViewsonicCMDs { get => _viewsonicCMDs; }
        private MIBELIAViewsonicCMDs _viewsonicCMDs;

        public List<String> CmdsVMSRGB { get; set; } //SRGB Viewmode

        public List<String> CmdsVMSIMULATOR { get; set; } //SIMULATOR

        public List<String> CmdsVMPRESENTATION { get; set; } //PRESENTATION Viewmode

        // LAMPmode Values
        public List<String> LampValues { get; set; } //lNor, ECO, Dimming, Custom


        /// <summary>
        /// Fills every setting the constructors rely on. Some lists are left null: CmdsVMVIVID,
        /// CmdsVMGAME, CmdsCOLRRESET and CmdsPCOLRSET are not all set here. Callers must allow for
        /// null on those.
        /// </summary>
        private void setDefaults()
        {
            DummyMode = 0;

            CommunicationMethod = 0;
            NewSeemileCommandSet = 0;

            LocalIP = "0.0.0.0";

            LocalPort = 30000;
            LocalArduinoPort = 0;
            LocalStatePort = 30002;
            SnakeServerPort = 0;

            // BeamerIP an erster Stelle, ggf. auch Cascaded
            BeamerSerialPorts = new List<string>();
            BeamerIPs = new List<string>();

            // Default 1. The value 2 makes the constructor copy AVRPorts into DynamicAVRPorts
            // after loading.
            AVRCommunicationMethod = 1;
            AVRPortSpeed = 9600;
            AVRTimeOut = 6000;
            AVRPorts = new List<string>();
            DynamicAVRPorts = new List<string>();
            DynamicBeamerSerialPorts = new List<string>();

            PowerONCommands = new List<string>();
            SerialSpeed = 19200;
            SerialDataBits = 8;
            SerialStopBits = StopBits.One;
            SerialParity = Parity.None;
            SerialTimeout = 6000;
            StreamTimeout = 6000;

            PowerONDelay = 10000;
            CommandDelay = 250;
            ReadTimeout = 5000;
            KeepAlive = 0;
            Repeats = 5;
            Timekeeping = 0;

            // The log text names Benq, but the same defaults apply whatever CommunicationMethod is
            // chosen.
            logger.Info(string.Format("Setting the defaults for Benq projectors.\n"));

            Pin = "";

            //Beamer TCP vs udp if see mile and osc should also be used!
            BeamerTCPPort = 8000;
            Threshold = 90;

            // Each command setting is a list, so one action can send several commands in order.
            // CmdsLAMPMODENORMAL, for example, sends "lampm=custom" and then "lampcustom=100".
            CmdsUSELESS = new List<string> { "pow=?" };
            CmdsPOWERON = new List<string> { "pow=on" };
            CmdsPOWEROFF = new List<string> { "pow=off" };
            CmdsGETPOWERSTATE = new List<string> { "pow=?" };



            // regarding the PG706 and other newer devices
            PowerONCommands = new List<string> { "lampm=custom", "lampcustom=100", "QAS=off", "vol=0", "sour=hdmi1", "3d=fs", "blank=off" };

            CmdsSTATUSREAD = new List<string> { "modelname=?" };
            CmdsHDMI = new List<string> { "sour=hdmi" };
            CmdsBLANK = new List<string> { "blank=on" };
            CmdsUNBLANK = new List<string> { "blank=off" };
            CmdsGETBLANKSTATE = new List<string> { "blank=?" };


            //Intelligente Nutzung der Lampe
            CmdsLAMPMODENORMAL = new List<string> { "lampm=custom", "lampcustom=100" };
            // This differs from CmdsLAMPMODENORMAL only in the lamp level: 80 here against 100
            // there.
            CmdsLAMPMODEECO = new List<string> { "lampm=custom", "lampcustom=80" };
            CmdsGETLAMPMODE = new List<string> { "lampm=?", "lampcustom=?" };

            //3D
            Cmds3DON = new List<string> { "3d=fs", "3d=nvidia", "3d=da" }; // video auto to real 3d?
            Cmds3DNVIDIA = new List<string> { "3d=fs", "3d=nvidia", "3d=da" }; //Alles gleich 
            Cmds3DOFF = new List<string> { "3d=off" };
            CmdsGETSTEREOMODE = new List<string> { "3d=?" };

            Cmds3DSWAPEYES_ON = new List<string> { "3d=iv" }; //Alles gleich 
            Cmds3DSWAPEYES_OFF = new List<string> { "3d=da" };
            CmdsGET3DSWAPEYES = new List<string> { "3d=?" };

            Cmds3DRESYNC = new List<string> { "3d=?" };



            //Image Mode according to PG706
            CmdsIMAGEREAL = new List<string> { "3d=off", "appmod=srgb" }; // all is SRGB
            CmdsMONOREAL = new List<string> { "3d=off", "appmod=srgb" };
            CmdsMONODYNAMIC = new List<string> { "lampm=custom", "lampcustom=100", "3d=off", "appmod=bright" };
            CmdsMONODEFAULT = new List<string> { "lampm=custom", "lampcustom=100", "3d=off", "appmod=bright" };
            CmdsMONOPHOTO = new List<string> { "3d=off", "appmod=srgb" };
            CmdsMONOPRESENTATION = new List<string> { "3d=off", "appmod=srgb" };

            CmdsSTEREOREAL = new List<string> { "3d=off", "appmod=srgb" };   //should be unrelated
            CmdsSTEREODYNAMIC = new List<string> { "3d=off", "appmod=srgb" };   //should be unrelated

            CmdsDEFAULTMODE = new List<string> { "lampm=custom", "lampcustom=100", "3d=off", "appmod=srgb" }; //greift nur bei beyd PG706


            CmdsGETIMAGEMODE = new List<string> { "3d=?", "appmod=?" };

            //dynamic option for 3D?
            Cmds3DFS = new List<string> { "3d=fs" };
            Cmds3DSBS = new List<string> { "3d=sbs" };

            //VM
            CmdsVMSRGB = new List<string> { "appmod=srgb" }; //Preset Mode srGB

            CmdsVMSIMULATOR = new List<string> { "appmod=simulator" }; //simulator


            CmdsVMVIDEO = new List<string> { "appmod=video" };
            CmdsVMBRIGHTEST = new List<string> { "appmod=bright" };

            CmdsVMPRESENTATION = new List<string> { "appmod=preset" }; //Preset Mode preset

            CmdsVMUSER = new List<string> { "appmod=user1" };
            CmdsVMSTATE = new List<string> { "appmod=?" };

            //UM Bri
            CmdsUMBRIINC = new List<string> { "bri=+" }; //Viewsonic UM Brigthness ++
            CmdsUMBRIGET = new List<string> { "bri=?" }; //Viewsonic UM Brigthness
            CmdsUMBRIDEC = new List<string> { "bri=-" }; //Viewsonic UM Brigthness --

            //UM Cont
            CmdsUMCONTINC = new List<string> { "con=+" }; //Viewsonic UM Cont ++
            CmdsUMCONTGET = new List<string> { "con=?" }; //Viewsonic UM Cont 
            CmdsUMCONTDEC = new List<string> { "con=-" }; //Viewsonic UM Cont --

            //UM Sharp
            CmdsUMSHARPINC = new List<string> { "sharp=+" }; //Viewsonic UM Sharpness ++
            CmdsUMSHARPGET = new List<string> { "sharp=?" }; //Viewsonic UM Sharpness 
            CmdsUMSHARPDEC = new List<string> { "sharp=-" }; //Viewsonic UM Sharpness --


            //PCOLR SET
            CmdsPCOLRSET = new List<string> { "rstcurpicsetting" }; //OK Viewsonic UM PCOLOR/Color Reset



            //UM Red +
            CmdsREDPLUS = new List<string> { "RGain=+" }; //OK Viewsonic UM RGB Red +/Red++
            CmdsREDMINUS = new List<string> { "RGain=-" }; //OK Viewsonic UM RGB Red -/Red --
            //UM Green +
            CmdsGREENPLUS = new List<string> { "GGain=+" }; //OK Viewsonic UM RGB Green +/Green ++
            CmdsGREENMINUS = new List<string> { "GGain=-" }; //OK  Viewsonic UM RGB Green -/Green --
            //UM Blue +
            CmdsBLUEPLUS = new List<string> { "BGain=+" }; //OK  Viewsonic UM RGB Blue +/Blue ++
            CmdsBLUEMINUS = new List<string> { "BGain=-" }; //OK  Viewsonic UM RGB Blue -/Blue --

            //UM Sat
            CmdsUMSATINC = new List<string> { "saturation=+" }; //OK sRGB Viewsonic UM Saturation ++
            CmdsUMSATGET = new List<string> { "saturation=?" }; //OK sRGB Viewsonic UM Saturation
            CmdsUMSATDEC = new List<string> { "saturation=-" }; //OK sRGB Viewsonic UM Saturation --

            //UM Gain
            CmdsUMGAININC = new List<string> { "gain=+" }; //Viewsonic UM gain ++
            CmdsUMGAINGET = new List<string> { "gain=?" }; //Viewsonic UM gain
            CmdsUMGAINDEC = new List<string> { "gain=-" }; //Viewsonic UM gain --

            //UM Hue
            CmdsUMHUEINC = new List<string> { "hue=+" }; //Viewsonic UM TINT ++
            CmdsUMHUEGET = new List<string> { "hue=?" }; //Viewsonic UM TINT
            CmdsUMHUEDEC = new List<string> { "hue=-" }; //Viewsonic UM TINT --

            // surely read value
            CmdsUMGAMMAGET = new List<string> { "gamma=?" };
            CmdsUMBCGET = new List<string> { "bc=?" };
            CmdsUMCTGET = new List<string> { "ct=?" };

            // None of the return strings set below is read from the file. They always keep these
            // values.
            ErrorCode = "ERROR";
            RET_STRING_REAL = "SRGB"; //Return String Sielo(und nur Sielo) REAL, Ansonsten Fail!!
            RET_STRING_DYNAMIC = "INFOGRAPHIC"; //Return String UGRCAM (und nur UGRCAM) DYNAMIC, Ansonsten auch Fail!!!

            RET_STRING_3DNVIDIA = "NVIDIA"; //Wird nicht in der Configurations-Datei gespeichert! Wir immer hier vorgegeben?
            RET_STRING_3DOFF = "OFF"; //Wird nicht in der Configurations-Datei gespeichert! Wir immer hier vorgegeben?


            // The default is a list holding one empty string, not an empty list. Its Count is 1.
            InitCommands = new List<string> { "" };

            // additionals for Viewsonic PG706W
            // Gamma Values to be used with https://www.projectorcentral.com/Viewsonic_PG706W_Projector-Review.htm#reference_modes
            GammaValues = new List<string> { "1.8", "2.0", "2.1", "2.2", "2.3", "2.4", "2.6", "dicom", "benq" };
            ColorTempValues = new List<string> { "cool", "normal", "warm" };


            // step in 5%
            LampValues = new List<string> { "lnor", "eco", "dimming", "custom" };

            _viewsonicCMDs = new MIBELIAViewsonicCMDs();
        }

        // Split a command buffer into its componets (keyword, params)
        private string[] splitBuffer(string buffer)
        {
            // A null buffer gives null. numComponents turns that into 0, so the loops in the list
            // readers run no times.
            string[] retVal = null;
            char[] separator = new char[] { ' ', ',' };

            if (buffer == null)
                return retVal;

            // Splits on both space and comma with no empty entries removed. "AVRPorts COM3, COM4"
            // gives "AVRPorts", "COM3", "" and "COM4". The list readers skip the empty entry; the
            // scalar readers take index 1 as it stands.
            retVal = buffer.Split(separator);

            return retVal;
        }

        // Return the number of components (words) in the command buffer
        private int numComponents(string[] cmdStrings)
        {
            // A null array counts as 0 components.
            if (cmdStrings == null)
                return 0;
            return cmdStrings.Length;
        }

        // Convert buffer line to string
        private string lineBufferToString(string buffer, String keyWord, string debugText,
                        string oldValue)
        {
            // Returns oldValue unchanged for any line that does not start with this keyword. The
            // caller can therefore pass every line through every parser, keeping the current
            // value.
            if (buffer == null || buffer.StartsWith(keyWord, StringComparison.InvariantCultureIgnoreCase) == false)
                return oldValue;

            string[] buffParams = splitBuffer(buffer);

            string retValue = buffParams[1];
            logger.Info(string.Format("  + {0}: {1}\n", debugText, retValue));

            return retValue;
        }

        // Convert buffer line to string array
        private List<string> lineBufferToStringList(string buffer, String keyWord, string debugText,
                        List<string> oldValue)
        {
            // A non-matching line returns the caller's list itself, not a copy.
            if (buffer == null || buffer.StartsWith(keyWord, StringComparison.InvariantCultureIgnoreCase) == false)
                return oldValue;
            string[] buffParams = splitBuffer(buffer);

            int listLength = 0;
            // The first pass counts non-empty tokens after the keyword, so the log can tell when
            // the last entry is reached. For "COM3, COM4" the count is 2.
            for (int i = 1; i < numComponents(buffParams); i++)
            {
                if (buffParams[i].Length > 0)
                    listLength++;
            }
            logger.Info(string.Format("  + Number of {0}: {1}\n", debugText, listLength));
            logger.Info(string.Format("  + {0}: ", debugText));
            var retVal = new List<string>();

            // Index 0 is the keyword itself, so tokens are taken from index 1. Empty tokens left
            // by ", " are skipped, and the list keeps the order of the file.
            for (int i = 1, count = 0; i < numComponents(buffParams); i++)
            {
                if (buffParams[i].Length > 0)
                {
                    string nextLine = buffParams[i].Trim();
                    nextLine.Replace('_', ' ');
                    retVal.Add(nextLine);

                    logger.Info(string.Format("{0}", nextLine));
                    // Writes a comma between entries and a newline after the last, so the logged
                    // list reads as "COM3, COM4".
                    if (count < listLength - 1)
                        logger.Info(", ");
                    else
                        logger.Info("\n");
                    count++;
                }
            }

            // A matching line with no values returns an empty list, not the old one. The setting
            // is then cleared rather than left at its default.
            return retVal;
        }

        // Convert buffer line to string array
        // this should be short lived since list will be used
        private String[] lineBufferToStringArray(string buffer, String keyWord, string debugText,
                        String[] oldValue)
        {
            // A non-matching line returns the caller's array itself.
            if (buffer == null || buffer.StartsWith(keyWord, StringComparison.InvariantCultureIgnoreCase) == false)
                return oldValue;

            string[] buffParams = splitBuffer(buffer);

            int listLength = 0;
            for (int i = 1; i < numComponents(buffParams); i++)
            {
                if (buffParams[i].Length > 0)
                    listLength++;
            }
            logger.Info(string.Format("  + Number of {0}: {1}\n", debugText, listLength));
            logger.Info(string.Format("  + {0}: ", debugText));
            // The array is sized from the first pass, so it holds exactly the non-empty tokens. A
            // line with only the keyword gives a zero-length array.
            string[] retVal = new string[listLength];

            for (int i = 1, count = 0; i < numComponents(buffParams); i++)
            {
                if (buffParams[i].Length > 0)
                {
                    retVal[count] = buffParams[i].Trim();
                    // Underscores become spaces, so a single entry can hold a space even though
                    // spaces split tokens. "lamp_on" is stored as "lamp on".
                    retVal[count] = retVal[count].Replace('_', ' ');
                    logger.Info(string.Format("{0}", retVal[count]));
                    if (count < listLength - 1)
                        logger.Info(", ");
                    else
                        logger.Info("\n");
                    count++;
                }
            }

            return retVal;
        }

        // Convert buffer line to int
        private int lineBufferToInt32(string buffer, String keyWord, string debugText,
                      int oldValue)
        {
            // Both null and non-matching lines return oldValue.
            if (buffer == null || buffer.StartsWith(keyWord, StringComparison.InvariantCultureIgnoreCase) == false)
                return oldValue;

            string[] buffParams = splitBuffer(buffer);

            // An empty or non-numeric token throws FormatException. So do two separators in a row,
            // as in "LocalPort  30000", because Split leaves an empty second token. The
            // constructor's catch then stops reading the rest of the file.
            int retValue = Int32.Parse(buffParams[1]);
            logger.Info(string.Format("  + {0}: {1}\n", debugText, retValue));

            return retValue;
        }

        // Convert buffer line to parity enum
        private Parity lineBufferToParityEnum(string buffer, String keyWord, string debugText,
                        Parity oldValue)
        {
            if (buffer == null || buffer.StartsWith(keyWord, StringComparison.InvariantCultureIgnoreCase) == false)
                return oldValue;

            string[] buffParams = splitBuffer(buffer);

            logger.Info(string.Format("  + {0}: {1}\n", debugText, buffParams[1]));

            // Starts from the old value, so a token matching none of the names below leaves the
            // setting unchanged. Matching ignores case: "Even" and "EVEN" both give Parity.Even.
            Parity retValue = oldValue;
            if (buffParams[1].ToLower() == "none")
                retValue = Parity.None;
            if (buffParams[1].ToLower() == "even")
                retValue = Parity.Even;
            if (buffParams[1].ToLower() == "mark")
                retValue = Parity.Mark;
            if (buffParams[1].ToLower() == "odd")
                retValue = Parity.Odd;
            if (buffParams[1].ToLower() == "space")
                retValue = Parity.Space;
            return retValue;
        }

        // Convert buffer line to stop bits enum
        private StopBits lineBufferToStopBitsEnum(string buffer, String keyWord, string debugText,
                            StopBits oldValue)
        {
            if (buffer == null || buffer.StartsWith(keyWord, StringComparison.InvariantCultureIgnoreCase) == false)
                return oldValue;

            string[] buffParams = splitBuffer(buffer);

            logger.Info(string.Format("  + {0}: {1}\n", debugText, buffParams[1]));

            // An unknown token keeps the old value. "None" parses to StopBits.None, and
            // System.IO.Ports rejects that value when it is assigned to a SerialPort.
            StopBits retValue = oldValue;
            if (buffParams[1].ToLower() == "one")
                retValue = StopBits.One;
            if (buffParams[1].ToLower() == "none")
                retValue = StopBits.None;
            if (buffParams[1].ToLower() == "onepointfive")
                retValue = StopBits.OnePointFive;
            if (buffParams[1].ToLower() == "two")
                retValue = StopBits.Two;

            return retValue;
        }

        //Wichtig auch im Cleanup für die Configuration-Datei!!!
        public MIBELIAConfiguration(Logger extlogger)
        {
            // The logger must be set before setDefaults, because setDefaults writes to it.
            logger = extlogger;
            setDefaults();
        }

        public MIBELIAConfiguration(string filename, Logger extlogger)
        {
            // Defaults are set first. Any key missing from the file, or lying after a line that
            // throws, keeps its default.
            logger = extlogger;
            setDefaults();

            // A missing file is logged and the defaults are kept. The method returns before the
            // AVR port copy at the end.
            if (File.Exists(filename) == false)
            {
                logger.Error(string.Format(
                    "Error loading configuration from file {0}. The file was not found. \n", filename));
                // QUIT
                return;
            }

            logger.Info(string.Format("Loading the additional configuration from file {0}...\n",
                                    filename));

            // Any exception while reading, whether from the reader or from a parser, is logged and
            // not rethrown. The object then holds the defaults plus whatever lines were read
            // before the failure.
            try
            {
                using (StreamReader srconfigFile = new StreamReader(filename))
                {
                    string buffer;
                    // Every keyword below is tested against every line, and a line matches when it
                    // starts with the keyword, ignoring case. A keyword that begins another
                    // keyword would also fire on that other line. When a key appears more than
                    // once, the last line wins. Lines that match no keyword, such as blank lines
                    // or notes, are ignored.
                    while ((buffer = srconfigFile.ReadLine()) != null)
                    {
                        DummyMode = lineBufferToInt32(buffer, "DummyMode", "DummyMode", DummyMode);

                        //UgrCam threshold
                        Threshold = lineBufferToInt32(buffer, "Threshold",
                            "Threshold", Threshold);

                        CommunicationMethod = lineBufferToInt32(buffer, "CommunicationMethod",
                                "Communication Method", CommunicationMethod);
                        NewSeemileCommandSet = lineBufferToInt32(buffer, "NewSeemileCommandSet",
                                "NewSeemileCommandSet", NewSeemileCommandSet);

                        LocalIP = lineBufferToString(buffer, "LocalIP",
                                "Local IP Address", LocalIP);
                        LocalPort = lineBufferToInt32(buffer, "LocalPort",
                                    "Local TCP Port", LocalPort);

                        // The file key here is "LocalAVRPort", not the property name.
                        LocalArduinoPort = lineBufferToInt32(buffer, "LocalAVRPort",
                                    "Local TCP Port (AVR)", LocalArduinoPort);

                        LocalStatePort = lineBufferToInt32(buffer, "LocalStatePort",
                                    "Local TCP Port (State)", LocalStatePort);

                        // The file key is "LocalSnakePort".
                        SnakeServerPort = lineBufferToInt32(buffer, "LocalSnakePort",
                                    "Local TCP Port (Snake)", SnakeServerPort);

                        // The file key is "NetworkPIN".
                        Pin = lineBufferToString(buffer, "NetworkPIN",
                                            "Beamer PIN", Pin);

                        BeamerSerialPorts = lineBufferToStringList(buffer, "BeamerSerialPorts",
                                        "Beamer Interfaces (RS232)", BeamerSerialPorts);

                        BeamerIPs = lineBufferToStringList(buffer, "BeamerIPs",
                                        "Beamer Interfaces (IP)", BeamerIPs);

                        BeamerTCPPort = lineBufferToInt32(buffer, "BeamerTCPPort",
                                    "Beamer TCP Port", BeamerTCPPort);


                        AVRCommunicationMethod = lineBufferToInt32(buffer, "AVRCommunicationMethod",
                                        "AVR Communication Method", AVRCommunicationMethod);
                        AVRPorts = lineBufferToStringList(buffer, "AVRPorts",
                                        "Beamer Interfaces (AVR)", AVRPorts);
                        // The file key is "AVRSpeed".
                        AVRPortSpeed = lineBufferToInt32(buffer, "AVRSpeed",
                                        "Boudrate (AVR)", AVRPortSpeed);
                        AVRTimeOut = lineBufferToInt32(buffer, "AVRTimeOut",
                                "Timeout (AVR)", AVRTimeOut);


                        SerialSpeed = lineBufferToInt32(buffer, "SerialSpeed",
                                        "Boudrate (Serial)", SerialSpeed);
                        SerialTimeout = lineBufferToInt32(buffer, "SerialTimeout",
                                        "Timeout (Serial)", SerialTimeout);
                        SerialDataBits = lineBufferToInt32(buffer, "SerialDataBits",
                                        "Data Bits (Serial)", SerialDataBits);

                        SerialParity = lineBufferToParityEnum(buffer, "SerialParity",
                                        "Parity (Serial)", SerialParity);
                        SerialStopBits = lineBufferToStopBitsEnum(buffer, "SerialStopBits",
                                        "StopBits (Serial)", SerialStopBits);

                        // The file key is "NetworkStreamTimeout".
                        StreamTimeout = lineBufferToInt32(buffer, "NetworkStreamTimeout",
                                    "Network Stream Timeout", StreamTimeout);
                        PowerONDelay = lineBufferToInt32(buffer, "PowerONDelay",
                                    "Boot Delay", PowerONDelay);
                        CommandDelay = lineBufferToInt32(buffer, "CommandDelay",
                                    "Command Delay", CommandDelay);
                        ReadTimeout = lineBufferToInt32(buffer, "ReadTimeout",
                                    "Read Timeout", ReadTimeout);
                        KeepAlive = lineBufferToInt32(buffer, "KeepAlive",
                                "Keep Alive", KeepAlive);
                        Repeats = lineBufferToInt32(buffer, "Repeats",
                                    "Number of Repeat", Repeats);
                        Timekeeping = lineBufferToInt32(buffer, "Timekeeping",
                                        "Timekeeping", Timekeeping);

                        PowerONCommands = lineBufferToStringList(buffer, "PowerONCommands",
                                        "Boot Commands (Power ON)", PowerONCommands);

                        // The file key is "InitializationCommands".
                        InitCommands = lineBufferToStringList(buffer, "InitializationCommands",
                                    "Initialization Commands (Beamer INIT)", InitCommands);
                        CmdsPOWERON = lineBufferToStringList(buffer, "CMDsPowerON",
                                        "Commands (Power ON)", CmdsPOWERON);
                        CmdsPOWEROFF = lineBufferToStringList(buffer, "CMDsPowerOFF",
                                        "Commands (Power OFF)", CmdsPOWEROFF);
                        CmdsGETPOWERSTATE = lineBufferToStringList(buffer, "CMDsGetPowerState",
                                        "Commands (Power ?)", CmdsGETPOWERSTATE);
                        CmdsHDMI = lineBufferToStringList(buffer, "CMDsHDMI",
                                        "Commands (HDMI)", CmdsHDMI);
                        CmdsBLANK = lineBufferToStringList(buffer, "CMDsBlank",
                                    "Commands (Blank)", CmdsBLANK);
                        CmdsUNBLANK = lineBufferToStringList(buffer, "CMDsUnBlank",
                                    "Commands (UnBlank)", CmdsUNBLANK);
                        CmdsGETBLANKSTATE = lineBufferToStringList(buffer, "CMDsGetBlankState",
                                        "Commands (GetBlankState)", CmdsGETBLANKSTATE);
                        CmdsSTATUSREAD = lineBufferToStringList(buffer, "CMDsStatusRead",
                                        "Commands (Status Read)", CmdsSTATUSREAD);
                        CmdsLAMPMODENORMAL = lineBufferToStringList(buffer, "CMDsLampModeNormal",
                                        "Commands (LampMode Normal)", CmdsLAMPMODENORMAL);
                        CmdsLAMPMODEECO = lineBufferToStringList(buffer, "CMDsLampModeEco",
                                        "Commands (LampMode ECO)", CmdsLAMPMODEECO);
                        CmdsGETLAMPMODE = lineBufferToStringList(buffer, "CMDsGetLampMode",
                                        "Commands (LampMode ?)", CmdsGETLAMPMODE);
                        Cmds3DON = lineBufferToStringList(buffer, "CMDs3DON",
                                        "Commands (3D DLP)", Cmds3DON);
                        Cmds3DNVIDIA = lineBufferToStringList(buffer, "CMDs3DNvidia",
                                        "Commands (3D NVidia)", Cmds3DNVIDIA);
                        Cmds3DOFF = lineBufferToStringList(buffer, "CMDs3DOFF",
                                        "Commands (3D OFF)", Cmds3DOFF);
                        // The file key is "CMDsGet3DState".
                        CmdsGETSTEREOMODE = lineBufferToStringList(buffer, "CMDsGet3DState",
                                        "Commands (3D ?)", CmdsGETSTEREOMODE);

                        Cmds3DSWAPEYES_ON = lineBufferToStringList(buffer, "CMDs3DSwapEyes_On",
                                        "Commands (3D SwapEyes On)", Cmds3DSWAPEYES_ON);
                        Cmds3DSWAPEYES_OFF = lineBufferToStringList(buffer, "CMDs3DSwapEyes_Off",
                                        "Commands (3D SwapEyes Off)", Cmds3DSWAPEYES_OFF);
                        CmdsGET3DSWAPEYES = lineBufferToStringList(buffer, "CMDsGet3DSwapEyesState",
                                        "Commands (3D SwapEyes ?)", CmdsGET3DSWAPEYES);

                        CmdsMONOREAL = lineBufferToStringList(buffer, "CMDsMonoReal",
                                        "Commands (Image Mono Real)", CmdsMONOREAL);
                        CmdsMONODYNAMIC = lineBufferToStringList(buffer, "CMDsMonoDynamic",
                                        "Commands (Image Mono Dynamic)", CmdsMONODYNAMIC);
                        CmdsMONODEFAULT = lineBufferToStringList(buffer, "CMDsMonoDefault",
                                        "Commands (Image Mono Default)", CmdsMONODEFAULT);
                        CmdsMONOPHOTO = lineBufferToStringList(buffer, "CMDsMonoPhoto",
                                        "Commands (Image Mono Photo)", CmdsMONOPHOTO);
                        CmdsMONOPRESENTATION = lineBufferToStringList(buffer, "CMDsMonoPresentation",
                                        "Commands (Image Mono Presentation)", CmdsMONOPRESENTATION);
                        CmdsSTEREOREAL = lineBufferToStringList(buffer, "CMDsStereoReal",
                                        "Commands (Image Stereo Real)", CmdsSTEREOREAL);
                        CmdsSTEREODYNAMIC = lineBufferToStringList(buffer, "CMDsStereoDynamic",
                                        "Commands (Image Stereo Dynamic)", CmdsSTEREODYNAMIC);
                        CmdsDEFAULTMODE = lineBufferToStringList(buffer, "CMDsDefaultMode",
                                        "Commands (Default Mode)", CmdsDEFAULTMODE);
                        CmdsGETIMAGEMODE = lineBufferToStringList(buffer, "CMDsGetImageMode",
                                        "Commands (Get Image Mode)", CmdsGETIMAGEMODE);

                        Cmds3DFS = lineBufferToStringList(buffer, "CMDs3DFS",
                                        "Commands (3D FS)", Cmds3DFS);
                        Cmds3DSBS = lineBufferToStringList(buffer, "CMDs3DSBS",
                                        "Commands (3D SBS)", Cmds3DSBS);
                        // CmdsVMVIVID and CmdsVMGAME get no default in setDefaults. They stay null
                        // unless the file sets them.
                        CmdsVMVIVID = lineBufferToStringList(buffer, "CMDsVMVivid",
                                        "Commands (VM Vivid)", CmdsVMVIVID);
                        CmdsVMGAME = lineBufferToStringList(buffer, "CMDsVMGame",
                                        "Commands (VM Game)", CmdsVMGAME);
                        // This key is matched ignoring case, like every other key, so
                        // "CMDsVMVideo" also works.
                        CmdsVMVIDEO = lineBufferToStringList(buffer, "CmdsVMVIDEO",
                                        "Commands (VM Movie)", CmdsVMVIDEO);
                        CmdsVMBRIGHTEST = lineBufferToStringList(buffer, "CMDsVMBrightest",
                                        "Commands (VM Brightest)", CmdsVMBRIGHTEST);

                        CmdsVMUSER = lineBufferToStringList(buffer, "CMDsVMUser",
                                        "Commands (VM User)", CmdsVMUSER);
                        CmdsVMSTATE = lineBufferToStringList(buffer, "CMDsVMState",
                                        "Commands (VM Get Mode)", CmdsVMSTATE);

                        //################# UM Additions
                        CmdsUMBRIINC = lineBufferToStringList(buffer, "CMDsUMBriInc",
                                       "Commands (UM Bri +)", CmdsUMBRIINC);
                        CmdsUMBRIDEC = lineBufferToStringList(buffer, "CMDsUMBriDec",
                                        "Commands (UM Bri -)", CmdsUMBRIDEC);

                        CmdsUMCONTINC = lineBufferToStringList(buffer, "CMDsUMContInc",
                                       "Commands (UM Cont +)", CmdsUMCONTINC);
                        CmdsUMCONTDEC = lineBufferToStringList(buffer, "CMDsUMContDec",
                                        "Commands (UM Cont -)", CmdsUMCONTDEC);

                        CmdsUMSHARPINC = lineBufferToStringList(buffer, "CMDsUMSharpInc",
                                       "Commands (UM Sharp +)", CmdsUMSHARPINC);
                        CmdsUMSHARPDEC = lineBufferToStringList(buffer, "CMDsUMSharpDec",
                                        "Commands (UM Sharp -)", CmdsUMSHARPDEC);

                        CmdsUMSATINC = lineBufferToStringList(buffer, "CMDsUMSatInc",
                "Commands (UM Sat +)", CmdsUMSATINC);
                        CmdsUMSATDEC = lineBufferToStringList(buffer, "CMDsUMSatDec",
                                        "Commands (UM Sat -)", CmdsUMSATDEC);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(string.Format(
                    "Error while reading the configuration file {0}: {1}\n\n",
                                                filename, e.Message));
            }
            finally
            {
                // Logged on success and on failure alike, since it sits in finally.
                logger.Info("Finished loading the configuration.\n\n");
            }

            // if Connection Method is dynamic, list should be equal
            if (AVRCommunicationMethod == 2)
                DynamicAVRPorts = AVRPorts;
        }
    }
}
