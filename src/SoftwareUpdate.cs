/*
 * Runs a firmware upload over a serial port as a numbered state machine. OpenComPort opens the
 * port and starts two things: a 100 ms tick counter on the dispatcher and a BackgroundWorker that
 * calls SoftwareUpload in a loop. StartSoftwareUpload then moves the machine into the file check.
 * From there it runs a handshake (bootloader check, version query, version compare, line count),
 * sends the file line by line waiting for OK or RES on each, and finally waits for END. Incoming
 * text is collected by the DataReceived handler into a shared buffer and handed over whole once a
 * ';' or '\r' arrives; all sent and received text is also appended to a monitor buffer that SData
 * drains. Callers set the file name and open the port before starting, poll the state, status and
 * line counters, answer a version prompt through DialogResult in state 26, and can stop through
 * CancelSoftwareUpload; each done, error and cancel state closes the port and ends the worker.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Threading;
using System.Windows.Controls;
using System.ComponentModel;
using System.Threading;

namespace HPA8000B_Update
{
    class SoftwareUpdate
    {
        /// <summary>
        /// Answer to the version prompt, read only in state 26: 0 means no answer yet, 1 continues
        /// with OK, and any other non-zero value sends CAN and cancels. State 26 resets it to 0
        /// after acting.
        /// </summary>
        public int DialogResult { get; set; }

        private SerialPort serialport = new SerialPort();
        /// <summary>
        /// Set by the receive handler once the buffer holds ';' or '\r', and cleared when
        /// GetReceiveText takes the buffer; both sides hold receivelock.
        /// </summary>
        private bool serialdatareceive;

        /// <summary>
        /// Ticks on the dispatcher of the thread that built this object and only increments
        /// timeout; the worker thread compares that count against the TIME_WAIT_ limits.
        /// </summary>
        private DispatcherTimer TimeoutTimer = new DispatcherTimer();

        /// <summary>
        /// Opened in state 10 and left open so state 42 continues reading after the version line;
        /// closed at end of file or by closeComPort.
        /// </summary>
        private System.IO.StreamReader filereader;
        private string SoftFileName;
        /// <summary>
        /// Holds the last data line sent, including its trailing '\r', so state 44 can resend it
        /// unchanged.
        /// </summary>
        private string saveData;

        /// <summary>
        /// Line count of the file without the version line; sent with HL and compared with
        /// linessendsoftfile to find the last line.
        /// </summary>
        private int linesinsoftfile;
        private int linessendsoftfile;
        /// <summary>
        /// Counts resends across the whole upload; it is reset only in state 10.
        /// </summary>
        private int linesresendsoftfile;

        /// <summary>
        /// Current step: 0 to 52 are the normal flow, 500 to 508 device error codes, 600 to 608
        /// local errors and cancel. Written by the worker, OpenComPort, StartSoftwareUpload and
        /// CancelSoftwareUpload.
        /// </summary>
        private int state;
        /// <summary>
        /// Timer ticks since the last reset; a wait state treats an answer as overdue once the
        /// count exceeds its limit, e.g. at 101 ticks for TIME_WAIT_ANSWER.
        /// </summary>
        private int timeout;
        /// <summary>
        /// Failed tries in the current step; wait states move to an error state once it reaches the
        /// repeat limit.
        /// </summary>
        private int errCnt;
        private string versionhpa;
        private string versionhex;
        private string subversionhex;

        private UploadStatus uploadstatus;

        /// <summary>
        /// Code parsed from an ERROR reply; the wait states jump to 500 plus this value.
        /// </summary>
        private int errorcode;

        /// <summary>
        /// Timer period in milliseconds; the TIME_WAIT_ constants count these ticks.
        /// </summary>
        private const int TIMER_TIMEOUT_INTERVALL = 100;
        private const int TIME_WAIT_ANSWER = 100;   //10s
        private const int TIME_WAIT_UPDATE_DONE = 300;   //30s
        /// <summary>
        /// Counts the first send as well, so a limit of 3 allows two resends before the error
        /// state.
        /// </summary>
        private const int CNT_TELE_REPEAT = 3;
        /// <summary>
        /// Per-line limit in the data phase, shared by RES replies and timeouts.
        /// </summary>
        private const int CNT_TELE_REPEAT_FD = 10;

        /// <summary>
        /// Receive buffer filled by the DataReceived handler; static, so all instances share it.
        /// </summary>
        private static string incomingmsg;
        /// <summary>
        /// Guards incomingmsg and serialdatareceive between the serial port's event thread and the
        /// worker.
        /// </summary>
        private object receivelock = new object();
        /// <summary>
        /// Keeps CancelSoftwareUpload out while the worker is inside a SoftwareUpload pass.
        /// </summary>
        private object uploadlock = new object();
        /// <summary>
        /// Monitor text of everything sent and received, appended by SendText and GetReceiveText.
        /// </summary>
        private string sdata;

        public void SetFileName(string name)
        {
            SoftFileName = name;
        }

        public int SoftwareUploadStateNumber
        {
            get { return state; }
        }

        public UploadStatus SoftwareUpdateStatus
        {
            get { return uploadstatus; }
        }

        public int LinesInSoftFile
        {
            get { return linesinsoftfile; }
        }

        public int LinesSendSoftFile
        {
            get { return linessendsoftfile; }
        }

        public int LinesReSendSoftFile
        {
            get { return linesresendsoftfile; }
        }

        public string VersionHPA
        {
            get { return versionhpa; }
        }

        public string VersionHEX
        {
            get { return versionhex; }
        }

        /// <summary>
        /// Returns the monitor text gathered since the previous call and clears it, so each piece
        /// is returned once.
        /// </summary>
        public string SData()
        {
            string value;

            value = sdata;
            sdata = string.Empty;
            return value;
        }

        private void sendmoni(string data)
        {
            sdata += data;
        }

        /// <summary>
        /// Wires the worker and timer but starts neither; OpenComPort starts both.
        /// </summary>
        public SoftwareUpdate()
        {
            state = 0;
            timeout = 0;
            errCnt = 0;
            errorcode = 0;
            uploadstatus = UploadStatus.NoState;
            serialdatareceive = false;

            m_oWorker = new BackgroundWorker();
            m_oWorker.DoWork += new DoWorkEventHandler(m_oWorker_DoWork);
            // Cancellation support lets closeComPort and CancelSoftwareUpload end the DoWork loop.
            m_oWorker.WorkerSupportsCancellation = true;

            TimeoutTimer.Tick += new EventHandler(TimeoutTimer_Tick);
            TimeoutTimer.Interval = new TimeSpan(0, 0, 0, 0, TIMER_TIMEOUT_INTERVALL);
                  
            linesinsoftfile = 0;
            linessendsoftfile = 0;
            linesresendsoftfile = 0;
            DialogResult = 0;
        }

        /// <summary>
        /// If the port is still open at finalization, the worker is asked to stop and the port is
        /// closed.
        /// </summary>
        ~SoftwareUpdate()
        {
            if (serialport.IsOpen == true)
            {
                if (m_oWorker.IsBusy == true)
                {
                    m_oWorker.CancelAsync();
                }

                m_oWorker.DoWork -= new DoWorkEventHandler(m_oWorker_DoWork);
                serialport.DataReceived -= new SerialDataReceivedEventHandler(serialport_DataReceived);
                serialport.Close();
            }
        }

        /// <summary>
        /// Fills the combo box with the system's port names sorted as strings, so COM10 comes
        /// before COM2. It selects the first entry when there is one and leaves no selection on an
        /// empty list.
        /// </summary>
        public void RefreshComPort(ComboBox cb)
        {
            cb.Items.Clear();

            var ports = System.IO.Ports.SerialPort.GetPortNames();

            ports = ports.OrderBy(x => x).ToArray();

            foreach (var port in ports)
                cb.Items.Add(port);

            if (cb.Items.Count > 0)
            {
                cb.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Returns 0 when the port opened and the worker started. Returns -1 if the port was
        /// already open or any step threw; for example, a non-numeric baud rate string makes
        /// Convert.ToInt32 throw. On success the machine stays in state 1 until
        /// StartSoftwareUpload.
        /// </summary>
        public int OpenComPort(string comport, string baudrate)
        {
            int result = 0;

            if (serialport.IsOpen == false)
            {
                try
                {
                    serialdatareceive = false;
                    serialport.PortName = comport;
                    serialport.BaudRate = System.Convert.ToInt32(baudrate);
                    serialport.DataReceived += new SerialDataReceivedEventHandler(serialport_DataReceived);

                    TimeoutTimer.Start();
                    serialport.Open();
                    state = 1;

                    // Bytes waiting from before the upload are dropped so they cannot be read as
                    // the answer to the first command.
                    serialport.DiscardInBuffer();
                    Thread.Sleep(TimeSpan.FromMilliseconds(10));

                    m_oWorker.RunWorkerAsync();
                }
                catch
                {
                    result = -1;
                    // Undoing the subscription keeps a later OpenComPort call from attaching a
                    // second handler.
                    serialport.DataReceived -= new SerialDataReceivedEventHandler(serialport_DataReceived);
                    TimeoutTimer.Stop();
                    state = 0;
                }
            }
            else
            {
                result = -1;  //Port  is open
            }

            return result;
        }

        /// <summary>
        /// Shared by every end state. CancelAsync is called from inside the worker's own pass, so
        /// the DoWork loop exits after this pass and the final state and status stay as set. With
        /// the port already closed, only the file reader is closed.
        /// </summary>
        private void closeComPort()
        {
            if (filereader != null)
            {
                filereader.Close();
            }

            if (serialport.IsOpen == true)
            {
                if (m_oWorker.IsBusy == true)
                {
                    m_oWorker.CancelAsync();
                }

                serialport.DataReceived -= new SerialDataReceivedEventHandler(serialport_DataReceived);
                serialport.Close();
                TimeoutTimer.Stop();
            }
        }

        /// <summary>
        /// Runs on a serial port thread, not the worker. It appends whatever is available and marks
        /// the buffer complete once it holds ';' or '\r', so "O" followed later by "K\r" is joined
        /// into one reply before the flag is set.
        /// </summary>
        private void serialport_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (serialport.IsOpen == false)
            {
                return;
            }

            lock (receivelock)
            {
                incomingmsg += serialport.ReadExisting();
                if ((incomingmsg.Contains(";")) || (incomingmsg.Contains("\r")))
                {
                    serialdatareceive = true;
                }
            }
        }

        /// <summary>
        /// Returns the whole buffer only once the terminator flag is set; otherwise it returns ""
        /// and the partial text stays buffered. Several replies that arrive together come back as
        /// one string.
        /// </summary>
        private string GetReceiveText()
        {
            string tmp = "";

            lock (receivelock)
            {
                if (serialdatareceive == true)
                {
                    tmp = incomingmsg;
                    incomingmsg = string.Empty;
                    serialdatareceive = false;
                    sendmoni(tmp);
                }
            }

            return tmp;
        }

        /// <summary>
        /// Every command goes through here, so it also appears in the monitor text.
        /// </summary>
        private void SendText(string data)
        {
            serialport.Write(data);
            sendmoni(data);
        }

        /// <summary>
        /// True only when compData occurs exactly once, ignoring case. For "OK\rOK\r" the first and
        /// last index differ, so a doubled reply counts as no match; an empty inData gives -1 and
        /// false.
        /// </summary>
        private bool CheckText(string inData, string compData)
        {
            bool result = false;
            int i;
            int j;

            i = inData.IndexOf(compData, StringComparison.CurrentCultureIgnoreCase);
            j = inData.LastIndexOf(compData, StringComparison.CurrentCultureIgnoreCase);
            if ((i == j) && (i >= 0))
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Returns 1 for the expected token, 3 for ERROR, 0 otherwise. On ERROR it reads the code
        /// the same way as the two-argument overload, so callers go to 500 + errorcode. Unmatched
        /// text is consumed and dropped.
        /// </summary>
        private int CheckCommandAnswer(string data1)
        {
            string receiveData;

            receiveData = GetReceiveText();
            if (CheckText(receiveData, data1))
            {
                return 1;
            }
            else if (CheckText(receiveData, "ERROR"))
            {
                errorcode = System.Convert.ToInt32(receiveData.Substring(6, 2));
                return 3;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Checks data1, data2 and ERROR in that order and returns 1, 2 or 3, or 0 for no or
        /// unrecognised text; a reply holding both tokens counts as data1. The error code is taken
        /// from characters 6 and 7: "ERROR 03;" gives "03", errorcode 3 and state 503.
        /// </summary>
        private int CheckCommandAnswer(string data1, string data2)
        {
            string receiveData;

            receiveData = GetReceiveText();
            if (CheckText(receiveData, data1))
            {
                return 1;
            }
            else if (CheckText(receiveData, data2))
            {
                return 2;
            }
            else if (CheckText(receiveData, "ERROR"))
            {
                errorcode = System.Convert.ToInt32(receiveData.Substring(6, 2));
                return 3;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns 1 and stores the version when the reply holds VHPA and its first '\r' is at
        /// index 8; for example, "VHPA0102\r" gives "0102" from characters 4 to 7. Any other reply
        /// gives 2, which state 22 retries, and no reply gives 0.
        /// </summary>
        private int CheckVersionHPA()
        {
            string receiveData;

            receiveData = GetReceiveText();
            if (receiveData != "")
            {
                if (receiveData.Contains("VHPA") && (receiveData.IndexOf("\r") == 8))
                {
                    versionhpa = receiveData.Substring(4, 4);
                    return 1;
                }
                else
                {                    
                    return 2;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns 0 with no reply, and 1 when the reply holds HIBOOT and its first '1' is at index
        /// 6, as in "HIBOOT1;". It returns 2 for any other HIBOOT reply or a reply containing '?'
        /// or 'E', and 3 for other text.
        /// </summary>
        private int CheckBootloaderStatus()
        {
            string receiveData;
            receiveData = GetReceiveText();
            if (receiveData != "")
            {
                if (receiveData.Contains("HIBOOT"))
                {
                    if (receiveData.IndexOf("1") == 6)
                    { 
                        return 1; 
                    }
                    else
                    {
                        return 2;
                    } 
                }
                else if (receiveData.Contains("?") || receiveData.Contains("E"))
                {
                    return 2;
                }
                else
                {
                    return 3;
                }
            }
            return 0;
        }

        /// <summary>
        /// Runs the state machine loop; started by OpenComPort and stopped through CancelAsync.
        /// </summary>
        BackgroundWorker m_oWorker;

        /// <summary>
        /// Each pass runs one SoftwareUpload step under uploadlock, with no pause between passes,
        /// until cancellation is requested.
        /// </summary>
        private void m_oWorker_DoWork(object sender, EventArgs e)
        {
            while (!m_oWorker.CancellationPending)
            {
                lock (uploadlock)
                {
                    SoftwareUpload();
                }
            }
        }

        /// <summary>
        /// Runs on the dispatcher thread while the worker reads and resets the same counter.
        /// </summary>
        private void TimeoutTimer_Tick(object sender, EventArgs e)
        {
            timeout++;
        }

        /// <summary>
        /// From state 1 with the port open, this moves to 10, the file check; with the port closed
        /// it sets 0. SetFileName must come first, since File.Exists on a null name is false and
        /// state 10 then ends in 601.
        /// </summary>
        public void StartSoftwareUpload()
        {
            if (serialport.IsOpen == true)
            {
                state = 10;
            }
            else
            {
                state = 0;
            }
        }

        /// <summary>
        /// CAN is sent before closing because Write needs an open port. Once a terminal state has
        /// closed the port, the run has ended and keeps its state. The worker is told to stop first
        /// and the lock waits for its current pass, so it cannot close the port a second time.
        /// </summary>
        public void CancelSoftwareUpload()
        {
            string sendData;
            sendData = "CAN\r";
            m_oWorker.CancelAsync();
            lock (uploadlock)
            {
                if (serialport.IsOpen == true)
                {
                    SendText(sendData);
                    closeComPort();
                    state = 600;
                }
            }
        }

        /// <summary>
        /// Each call runs one step. Sending states send a command, reset timeout and errCnt, and
        /// move to their wait state; wait states poll the reply and retry on timeout, then move on
        /// or to an error state. The normal flow is 10, 14, 16, 20, 22, 23, 25, 30, 32, then 42 and
        /// 43 per line, then 50, 51, 52.
        /// </summary>
        private void SoftwareUpload()
        {
            string sendData;
            int answerHost;

            // Checked before the switch so that a port closed at any point ends the sequence as
            // ConnectionLost, unless the user cancelled.
            if ((serialport.IsOpen == false) && (state != 600))
            {
                state = 607;
            }

            switch (state)
            {
                // States 0 and 1 only report status and wait for StartSoftwareUpload.
                case 0:
                    uploadstatus = UploadStatus.WaitInit;
                    break;

                case 1:
                    uploadstatus = UploadStatus.PortInit;
                    break;

                case 10:
                    uploadstatus = UploadStatus.CheckFile;

                    if (!File.Exists(SoftFileName))
                    {
                        state = 601;
                        break;
                    }

                    // Counters restart for each upload.
                    linesinsoftfile = 0;
                    linessendsoftfile = 0;
                    linesresendsoftfile = 0;

                    //Zeilenzähler ermitteln

                    try
                    {
                        filereader = File.OpenText(SoftFileName);       
                        while ((saveData = filereader.ReadLine()) != null)
                        {
                            linesinsoftfile++;                   
                        }
                        filereader.Close();
                        // The first line is the version string, not data, so it is left out: a
                        // 5-line file gives 4, later sent as "HL4\r".
                        linesinsoftfile = linesinsoftfile - 1;
                    }
                    catch
                    {
                        state = 601;
                        break;
                    }

                    //Versionstext muss erste Zeile der Datei sein
                    filereader = File.OpenText(SoftFileName);
                    sendData = filereader.ReadLine() ;      //Read Version String
                    if (sendData != null)
                    {
                        linessendsoftfile++;                   
                    }

                    // At least 21 characters are needed because characters up to index 20 are read
                    // below.
                    if ((sendData == null) || (sendData.Length < 21) || (!sendData.Contains("HPA8000B")))
                    {
                        state = 601;
                        break;
                    }

                    if (linessendsoftfile == 1)
                    {
                        // For "HPA8000B V 01.02.0003" this gives versionhex "0102" and
                        // subversionhex "0003".
                        versionhex = sendData.Substring(11, 2) + sendData.Substring(14, 2);
                        subversionhex = sendData.Substring(17, 4);
                        // The version line is not counted as sent, so linessendsoftfile counts
                        // data lines only and equals linesinsoftfile at the last one.
                        linessendsoftfile--;
                        state = 14;
                    }
                    else
                    {
                        state = 601;
                    }
                    break;

                // The device must confirm its bootloader before the version query and the data are
                // sent.
                case 14:
                    uploadstatus = UploadStatus.CheckBootloaderStatus;
                    errCnt = 0;
                    timeout = 0;
                    sendData = "HIBOOT;";
                    SendText(sendData);
                    state = 16;
                    break;

                case 16:
                    answerHost = CheckBootloaderStatus();
                    // No reply within the limit, or an unrecognised reply, costs one try. With the
                    // send in state 14 and resends at errCnt 1 and 2, the third failure ends in
                    // 606; a non-bootloader answer goes to 608.
                    if (((answerHost == 0) && (timeout > TIME_WAIT_ANSWER)) || (answerHost == 3))
                    {
                        errCnt = errCnt + 1;
                        if (errCnt >= CNT_TELE_REPEAT)
                        {
                            state = 606;
                        }
                        else
                        {
                            timeout = 0;
                            sendData = "HIBOOT;";
                            SendText(sendData);
                        }
                    }
                    else if (answerHost == 1)
                    {
                        state = 20;
                    }
                    else if (answerHost == 2)
                    {
                        state = 608;
                    }
                    break;

                case 20:
                    uploadstatus = UploadStatus.GetVersionHPA;
                    errCnt = 0;
                    timeout = 0;
                    sendData = "VHPA\r";
                    SendText(sendData);
                    state = 22;
                    break;

                case 22:
                    answerHost = CheckVersionHPA();
                    // A malformed reply is retried like a timeout, with the same three-try limit
                    // ending in 606.
                    if (((answerHost == 0) && (timeout > TIME_WAIT_ANSWER)) || (answerHost == 2))
                    {
                        errCnt = errCnt + 1;
                        if (errCnt >= CNT_TELE_REPEAT)
                        {
                            state = 606;
                        }
                        else
                        {
                            timeout = 0;
                            sendData = "VHPA\r";
                            SendText(sendData);
                        }
                    }
                    else if (answerHost == 1)
                    {
                        state = 23;                    
                    }
                    break;

                case 23:
                    uploadstatus = UploadStatus.CheckVersion;
                    errCnt = 0;
                    timeout = 0;
                    // For example "VHEX0102\r". The device answers OK to go on, VER to ask for
                    // confirmation, or ERROR with a code.
                    sendData = "VHEX" + versionhex + "\r";
                    SendText(sendData);
                    state = 25;
                    break;

                case 25:
                    answerHost = CheckCommandAnswer("OK", "VER");
                    if (answerHost == 1)
                    {
                        state = 30;
                    }
                    else if (answerHost == 2)
                    {
                        state = 26;
                    }
                    else if (answerHost == 3)
                    {
                        state = 500 + errorcode;
                    }
                    else
                    {
                        // Three unanswered sends end in 602, CheckVersionTimeout.
                        if (timeout > TIME_WAIT_ANSWER)
                        {
                            errCnt = errCnt + 1;
                            if (errCnt >= CNT_TELE_REPEAT)
                            {
                                state = 602;
                            }
                            else
                            {
                                timeout = 0;
                                sendData = "VHEX" + versionhex + "\r";
                                SendText(sendData);
                            }
                        }
                    }
                    break;

                case 26:
                    // Waits without a timeout until DialogResult is set from outside. The answer
                    // is reset to 0 so the value is not reused by a later upload.
                    if (DialogResult != 0)
                    {
                        if (DialogResult == 1)
                        {
                            errCnt = 0;
                            timeout = 0;
                            sendData = "OK\r";
                            SendText(sendData);
                            state = 28;
                        }
                        else
                        {
                            sendData = "CAN\r";
                            SendText(sendData);
                            state = 600;
                        }
                        DialogResult = 0;
                        break;
                    }
                    break;

                case 28:
                    // Only OK or ERROR is accepted after confirming; unanswered resends end in
                    // 603.
                    answerHost = CheckCommandAnswer("OK");
                    if (answerHost == 1)
                    {
                        state = 30;
                    }
                    else if (answerHost == 3)
                    {
                        state = 500 + errorcode;
                    }
                    else
                    {
                        if (timeout > TIME_WAIT_ANSWER)
                        {
                            errCnt = errCnt + 1;
                            if (errCnt >= CNT_TELE_REPEAT)
                            {
                                state = 603;
                            }
                            else
                            {
                                timeout = 0;
                                sendData = "OK\r";
                                SendText(sendData);
                            }
                        }
                    }
                    break;

                case 30:
                    uploadstatus = UploadStatus.SendLength;
                    errCnt = 0;
                    timeout = 0;
                    // Sends the data line count, e.g. "HL4\r".
                    sendData = "HL" + LinesInSoftFile + "\r";
                    SendText(sendData);
                    state = 32;
                    break;

                case 32:
                    answerHost = CheckCommandAnswer("OK");
                    if (answerHost == 1)
                    {
                        state = 42;
                    }
                    else if (answerHost == 3)
                    {
                        state = 500 + errorcode;
                    }
                    else
                    {
                        if (timeout > TIME_WAIT_ANSWER)
                        {
                            errCnt = errCnt + 1;
                            if (errCnt >= CNT_TELE_REPEAT)
                            {
                                state = 603;
                            }
                            else
                            {
                                timeout = 0;
                                sendData = "HL" + LinesInSoftFile + "\r";
                                SendText(sendData);
                            }
                        }
                    }
                    break;

                case 42:
                    uploadstatus = UploadStatus.UploadinProgess;
                    errCnt = 0;
                    timeout = 0;

                    // Each data line is sent with '\r' appended and kept in saveData for a resend.
                    // A null read means end of file and goes straight to state 50.
                    sendData = filereader.ReadLine();
                    if (sendData != null)
                    {
                        linessendsoftfile++;                   
                        sendData = sendData + "\r";
                        saveData = sendData;
                        SendText(sendData);
                        state = 43;
                    }
                    else
                    {
                        if (filereader != null)
                        {
                            filereader.Close();                        
                        }
                        state = 50;
                    }
                    break;

                case 43:
                    // OK moves to the next line or, after the last counted line, to state 50. RES,
                    // or no reply in time, resends the same line through state 44. Because state
                    // 42 restarts errCnt for each line, one line can be resent up to 9 times: the
                    // 10th RES gives 604 and the 10th timeout gives 605.
                    answerHost = CheckCommandAnswer("OK", "RES");
                    if (answerHost == 1)
                    {
                        if (linessendsoftfile == linesinsoftfile)
                        {
                            filereader.Close();
                            state = 50;
                        }
                        else
                        { state = 42; }
                    }
                    else if (answerHost == 2)
                    {
                        errCnt = errCnt + 1;
                        if (errCnt >= CNT_TELE_REPEAT_FD)
                        {
                            state = 604;
                        }
                        else
                        {
                            state = 44;
                        }
                    }
                    else if (answerHost == 3)
                    {
                        state = 500 + errorcode;
                    }
                    else
                    {
                        if (timeout > TIME_WAIT_ANSWER)
                        {
                            errCnt = errCnt + 1;
                            if (errCnt >= CNT_TELE_REPEAT_FD)
                            {
                                state = 605;
                            }
                            else
                            {
                                state = 44;
                            }

                        }
                    }
                    break;

                case 44:
                    // timeout is restarted here for the new wait in state 43, which does not reset
                    // it itself; linesresendsoftfile counts this resend.
                    timeout = 0;
                    linesresendsoftfile++;
                    SendText(saveData);
                    state = 43;
                    break;

                case 50:
                    // UploadOK is reported while the device finishes; no command is sent, and
                    // state 51 only waits for END.
                    uploadstatus = UploadStatus.UploadOK;
                    errCnt = 0;
                    timeout = 0;
                    state = 51;
                    break;

                case 51:
                    answerHost = CheckCommandAnswer("END");
                    if (answerHost == 1)
                    {
                        state = 52;
                    }
                    else if (answerHost == 3)
                    {
                        state = 500 + errorcode;
                    }
                    else
                    {
                        // Uses the longer TIME_WAIT_UPDATE_DONE limit and sends nothing; once
                        // errCnt reaches CNT_TELE_REPEAT the state is 501.
                        if (timeout > TIME_WAIT_UPDATE_DONE)
                        {
                            errCnt = errCnt + 1;
                            if (errCnt >= CNT_TELE_REPEAT)
                            {
                                state = 501;
                            }
                            else
                            {
                                state = 51;
                            }
                        }
                    }
                    break;

                case 52:
                    // Success: the port is closed and the worker stops after this pass.
                    uploadstatus = UploadStatus.SoftwareUpdateDone;
                    closeComPort();
                    break;

                // States 500 to 508 come from 500 plus the device's error code; a code above 8
                // lands in the default case.
                case 500:
                    uploadstatus = UploadStatus.ERROR;
                    closeComPort();
                    break;

                case 501:
                    uploadstatus = UploadStatus.ERRORWrongTelegram;
                    closeComPort();
                    break;

                case 502:
                    uploadstatus = UploadStatus.ERRORSoftwareUpload;
                    closeComPort();
                    break;

                case 503:
                    uploadstatus = UploadStatus.ERROREraseFlash;
                    closeComPort();
                    break;

                case 504:
                    uploadstatus = UploadStatus.ERRORCheckingSector;
                    closeComPort();
                    break;

                case 505:
                    uploadstatus = UploadStatus.ERRORPrepareSector;
                    closeComPort();
                    break;

                case 506:
                    uploadstatus = UploadStatus.ERRORProgrammingFlash;
                    closeComPort();
                    break;

                case 507:
                    uploadstatus = UploadStatus.ERRORVerificationFlash;
                    closeComPort();
                    break;

                case 508:
                    uploadstatus = UploadStatus.ERRORTimeout;
                    closeComPort();
                    break;

                // 600 to 608 are set by this class itself: cancel, file check, timeouts, lost port
                // and a device not in its bootloader.
                case 600:
                    uploadstatus = UploadStatus.Cancelledbyuser;
                    closeComPort();
                    break;

                case 601:
                    uploadstatus = UploadStatus.CheckFileError;
                    closeComPort();
                    break;

                case 602:
                    uploadstatus = UploadStatus.CheckVersionTimeout;
                    closeComPort();
                    break;

                case 603:
                    uploadstatus = UploadStatus.SendLengthTimeout;
                    closeComPort();
                    break;

                case 604:
                    uploadstatus = UploadStatus.UploadErrorTimeout;
                    closeComPort();
                    break;

                case 605:
                    uploadstatus = UploadStatus.UploadErrorHPAFault;
                    closeComPort();
                    break;

                // Timeouts of the bootloader query in state 16 and the version query in state 22
                // both end here.
                case 606:
                    uploadstatus = UploadStatus.ERRORTimeout;
                    closeComPort();
                    break;

                // Set by the port check at the top of each pass.
                case 607:
                    uploadstatus = UploadStatus.ConnectionLost;
                    closeComPort();
                    break;

                case 608:
                    uploadstatus = UploadStatus.ERRORNotBootloader;
                    closeComPort();
                    break;

                case 666:
                    break;

                // Any state not listed, including 500 plus an unknown device code.
                default:
                    uploadstatus = UploadStatus.ERRORUnknow;
                    closeComPort();
                    break;
            }
        }

        /// <summary>
        /// Reported status. Values are positional from NoState = 0, so inserting a member renumbers
        /// the ones after it.
        /// </summary>
        public enum UploadStatus
        {
            NoState = 0,
            WaitInit,
            PortInit,
            CheckFile,
            CheckFileError,
            CheckBootloaderStatus,
            GetVersionHPA,
            CheckVersion,
            CheckVersionTimeout,
            SendLength,
            SendLengthTimeout,
            UploadinProgess,
            UploadOK,
            UploadErrorTimeout,
            UploadErrorHPAFault,
            ERROR,
            ERRORUnknow,
            ERRORWrongTelegram,
            ERRORSoftwareUpload,
            ERROREraseFlash,
            ERRORCheckingSector,
            ERRORPrepareSector,
            ERRORProgrammingFlash,
            ERRORVerificationFlash,
            ERRORTimeout,
            ERRORNotBootloader,
            Cancelledbyuser,
            ConnectionLost,
            SoftwareUpdateDone,          
        }
    }
}
