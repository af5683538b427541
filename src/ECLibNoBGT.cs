/*
 * Drives an electrochemistry instrument through the ECLib wrapper from a Windows Forms window. It
 * connects by IP, lists the plugged channels and loads their firmware, builds an unmanaged
 * EccParams block for the chosen technique, then loads and starts it on the selected channel.
 * After Start, two tasks share one cancellation token: DataProcessor polls BL_GetData and posts
 * each filled buffer to the UI thread, where ProcessData parses rows into the grid, while
 * MessageProcessor polls BL_GetMessage and logs text. When either loop ends it posts
 * RunCleanupProcess, which stops the acquisition, or disconnects when the loop ended with an error
 * code. Stop and Disconnect both go through wait_threads, which cancels the token and blocks the
 * UI thread while it waits. A BackgroundWorker form of the same two loops, with its own progress
 * and completion handlers, is kept beside the task-based one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using LogWriterUtility; // Reference to the LogWriter utility


namespace ECLibSharpExample
{
    /// <summary>
    /// The form owns every ECLib call and both polling loops. Grid and label updates must happen on
    /// its UI thread, which is why the tasks reach it through BeginInvoke.
    /// </summary>
    public class ECLibNoBGT : System.Windows.Forms.Form
    {
        /// <summary>
        /// One static source is shared by both tasks and every form instance, so one Cancel stops
        /// both loops. A cancelled source cannot be reset, so each Start makes a fresh one.
        /// </summary>
        static CancellationTokenSource source = new CancellationTokenSource();
        /// <summary>
        /// Read from source here, and replaced together with source in start_btn_Click, so each
        /// pair of tasks gets the token of the source that wait_threads later cancels.
        /// </summary>
        static CancellationToken token = source.Token;
        /// <summary>
        /// Connection handle filled by BL_Connect; -1 means not connected. RunCleanupProcess and
        /// worker_completed return early on -1, so callbacks still queued after a disconnect do
        /// nothing.
        /// </summary>
        private int conn_id = -1;
        /// <summary>
        /// Null until the first successful Start, and wait_threads returns at once while either
        /// task field is null.
        /// </summary>
        private Task taskDataProcess = null;
        private Task taskMsgProcess = null;

        /// <summary>
        /// 255 marks no usable channel. It is set when the combo text fails to parse, and while it
        /// holds 255 loadTechnique refuses to load anything.
        /// </summary>
        private byte selected_channel = 255;

        /// <summary>
        /// Set true when the channel starts and false in stop_btn_Click.
        /// </summary>
        private bool in_acquisition = false;

        /// <summary>
        /// Filled by reference in BL_Connect. setupDataGrid, parseOcvData and every set*Params
        /// method read its DeviceCode to choose between VMP4 and other column layouts and .ecc file
        /// names.
        /// </summary>
        private ECLib.DeviceInfo infos;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// InitializeComponent sets it to report progress and accept cancellation, the two features
        /// data_worker_task relies on through ReportProgress and CancellationPending.
        /// </summary>
        private BackgroundWorker data_worker;
        private System.Windows.Forms.RichTextBox log_box;
        private System.Windows.Forms.DataGridView data_grid;
        private System.Windows.Forms.Button copy_btn;
        private System.Windows.Forms.Button quit_btn;
        private System.Windows.Forms.Label points_count_label;
        private System.Windows.Forms.Label points_label;
        private System.Windows.Forms.GroupBox data_group;
        
        /// <summary>
        /// Configured like data_worker; message_worker_task calls ReportProgress on it and stops
        /// when CancellationPending turns true.
        /// </summary>
        private BackgroundWorker msg_worker;
        private System.Windows.Forms.CheckBox show_params;
        private System.Windows.Forms.RadioButton ack_state_radio;
        private System.Windows.Forms.Button ack_stop_btn;
        private System.Windows.Forms.Button ack_start_btn;
        private System.Windows.Forms.Button channel_values_btn;
        private System.Windows.Forms.Button channel_info_btn;
        private System.Windows.Forms.ComboBox technique_combo;
        private System.Windows.Forms.ComboBox channel_combo;
        private System.Windows.Forms.Label technique_label;
        private System.Windows.Forms.Label channel_label;
        private System.Windows.Forms.CheckBox reload_fw_check;
        private System.Windows.Forms.RadioButton connect_radio;
        private System.Windows.Forms.Button information_btn;
        private System.Windows.Forms.Button disconnect_btn;
        private System.Windows.Forms.Button connect_btn;
        private System.Windows.Forms.Label ip_label;
        private System.Windows.Forms.TextBox ip_textbox;
        private System.Windows.Forms.GroupBox techniques_group;
        private System.Windows.Forms.GroupBox connection_group;

        // Public static LogWriter for central logging
        public static LogWriter logWriter = new LogWriter("ECLabLog.txt");

        public ECLibNoBGT()
        {
            // InitializeComponent must run first, because it creates technique_combo and every
            // other control that the lines below touch.
            InitializeComponent();

            // Auto select the first technique in the list
            technique_combo.SelectedIndex = 0;

            // The index is set before this handler is attached, so setupDataGrid does not run
            // during construction, before connect_Click has filled infos. From here on every
            // technique change clears the grid and rebuilds its columns.
            technique_combo.SelectedIndexChanged += (sender, e) =>
            {
                setupDataGrid();
            };

            logWriter.LogWrite("=== LOG ===", false);
        }

        // Function called when a BackgroundWorker completes the work
        private void worker_completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // If the work was cancelled or connection is lost stop the method
            if (e.Cancelled || conn_id == -1)
                return;

            // The label is chosen by comparing sender with msg_worker, so any other sender is
            // reported as Data. e.Result holds the last ErrorCode written by the work method's
            // finally block.
            string thread_source = sender == msg_worker ? "Message" : "Data";
            // Log and Write the result message
            logWriter.LogWrite(thread_source + " thread finished with status " + e.Result, false);

            // If the result denotes an error in the API stop the measurement
            if ((ECLib.ErrorCode)e.Result != ECLib.ErrorCode.ERR_NOERROR)
            {
                // Close the other thread
                string other_thread_source = sender == data_worker ? "message" : "data";
                // On an error the user is warned, wait_threads cancels and waits for the task
                // loops, and disconnect_Click, which itself stops the channel, drops the
                // connection. The return skips the plain stop at the end of the method.
                string message = String.Format("An error occured in the " + thread_source 
                    + " thread, abort the " + other_thread_source + " thread.\r\nThis could freeze the UI for ~20s.");

                // Log it
                logWriter.LogWrite(message, false);

                // Show a MsgBox to warn the user 
                MessageBox.Show(message);

                // Wait for threds to be cleaned up
                wait_threads();

                // Force a deconnection
                disconnect_Click(sender, e);
                return;
            }

            // Stop acquisition work
            stop_btn_Click(sender, e);
        }

        // Task Function for message handling (Like Start or Stop of a measurement in case of STEP etc)
        private void message_worker_task(Object sender, DoWorkEventArgs e)
        {
            // 1. Defined in an outer layer, so the result can be retrieved elsewhere
            ECLib.ErrorCode result = ECLib.ErrorCode.ERR_NOERROR;

            // The finally block writes e.Result on every exit path, so worker_completed always
            // finds an ErrorCode to cast.
            try
            {
                // 2. Retrieve the argument using the work parameter
                BackgroundWorker worker = sender as BackgroundWorker;
                ECLibThreadWork work = e.Argument as ECLibThreadWork;

                // szBuffer is passed by reference to BL_GetMessage: it goes in as the buffer
                // capacity of 512 and may come back changed, which is why it is restored to
                // message.Length after each pass.
                int szBuffer = 512;
                byte[] message = new byte[szBuffer];

                // 3. do the work, if it takes time, updates from this work can be 
                // reported through ReportProgress function
                while (!worker.CancellationPending)
                {
                    result = ECLib.BL_GetMessage(work.id, work.channel, message, ref szBuffer);

                    // A zero first byte counts as no message, so nothing is reported. This path
                    // decodes the whole 512-byte buffer, not just szBuffer bytes. On an error the
                    // code is sent as the progress percentage with no UserState, which
                    // msg_worker_ProgressChanged ignores, and the break ends polling.
                    if (result == ECLib.ErrorCode.ERR_NOERROR && message[0] != 0)
                        worker.ReportProgress(0, Encoding.ASCII.GetString(message));
                    else if (result != ECLib.ErrorCode.ERR_NOERROR)
                    {
                        // Bail
                        worker.ReportProgress((int)result);
                        break;
                    }

                    szBuffer = message.Length;

                    // Cancellation is checked only at the top of the loop, so a cancel request
                    // takes effect after at most one 100 ms sleep plus one BL_GetMessage call.
                    System.Threading.Thread.Sleep(100);
                }

            }
            finally
            {
                // 4. Return the value through the Result property, so a check can be made for consistency
                e.Result = result;
            }
        }

        // Task Function for data handling (Like Get values of a measurement in case of OCV etc)
        private void data_worker_task(Object sender, DoWorkEventArgs e)
        {
            // 1. Defined in an outer layer, so the result can be retrieved elsewhere
            ECLib.ErrorCode result = ECLib.ErrorCode.ERR_NOERROR;

            // As in message_worker_task, finally sets e.Result whichever way the loop exits.
            try
            {
                // 2. Retrieve the argument using the work parameter
                BackgroundWorker worker = sender as BackgroundWorker;
                ECLibThreadWork work = e.Argument as ECLibThreadWork;

                // is_last ends the loop only after the pass that saw the channel leave the run
                // state or a call fail, so the final batch is still reported before stopping.
                bool is_last = false;
                ECLib.DataInfos dataInfos = new ECLib.DataInfos();
                ECLib.CurrentValues current_values = new ECLib.CurrentValues();

                while (!worker.CancellationPending && !is_last)
                {
                    // A new buffer is needed on every pass because ReportProgress hands it to the
                    // UI thread asynchronously. Reusing one array would let the next BL_GetData
                    // overwrite rows that have not yet been parsed.
                    int[] data = new int[1000];

                    result = ECLib.BL_GetData(work.id, work.channel, data, ref dataInfos, ref current_values);

                    if (result == ECLib.ErrorCode.ERR_NOERROR)
                    {
                        // A batch with zero rows or columns is not reported, but the run-state
                        // check below still runs, so an idle final poll still ends the loop.
                        if (dataInfos.NbRows != 0 && dataInfos.NbCols != 0)
                        {
                            // Some data has been read, we can parse it
                            worker.ReportProgress(0, new ECLibData
                            {
                                Infos = dataInfos,
                                Curr = current_values,
                                Buf = data
                            });
                        }

                        // Quit when the techinque ends
                        if (current_values.State != ECLib.ChannelState.KBIO_STATE_RUN)
                            is_last = true;
                    }
                    else
                    {
                        // The error code goes out as the percentage with a null UserState, which
                        // data_worker_ProgressChanged skips; is_last then ends the loop with
                        // result holding the error.
                        worker.ReportProgress((int)result);
                        is_last = true;
                    }
                }
            }
            finally
            {
                // 4. Return the value through the Result property, so a check can be made for consistency
                e.Result = result;
            }
        }


        // Triggered from background worker after each ReportProgress call
        private void msg_worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Messages that arrive after cancellation has been requested are dropped, so nothing
            // is logged after a stop.
            if (e.UserState == null || msg_worker.CancellationPending)
                return;

            logWriter.LogWrite(e.UserState as String, false);
        }

        // Triggered from background worker after each ReportProgress call
        private void data_worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // If user state is null or the work has been cancelled, do nothing
            if (e.UserState == null || data_worker.CancellationPending)
                return;

            // Dumps the data received in the data grid

            ECLibData data = e.UserState as ECLibData;
            
            // Each batch holds NbRows rows laid out back to back in Buf; every parser finds its
            // row at idx × NbCols.
            for (int i = 0; i < data.Infos.NbRows; i++)
            {
                String[] parsedData = new String[0];

                // A technique ID not listed here leaves parsedData empty, so that row is skipped.
                switch(data.Infos.TechniqueID)
                {
                    case ECLib.TechniqueIdentifier.KBIO_TECHID_OCV:
                        parsedData = parseOcvData(data, i);
                        break;
                    case ECLib.TechniqueIdentifier.KBIO_TECHID_CA:
                    case ECLib.TechniqueIdentifier.KBIO_TECHID_CP:
                        parsedData = parseChronoData(data, i);
                        break;
                    case ECLib.TechniqueIdentifier.KBIO_TECHID_PEIS:
                        parsedData = parsePEISData(data, i);
                        break;
                }
                
                // Parsers return an empty array to drop a row: chrono and PEIS when a conversion
                // fails. OCV rows are always added, with blank cells for values that
                // did not convert.
                if(parsedData.Length != 0)
                    data_grid.Rows.Add(parsedData);
            }


            //update number of data points displayed
            points_count_label.Text = data_grid.Rows.Count.ToString();
        }

        /// <summary>
        /// Cancels the shared token, then blocks the calling UI thread until the data task
        /// completes or 30 seconds pass. stop_btn_Click and RunCleanupProcess rely on it returning
        /// before they stop the channel or disconnect.
        /// </summary>
        private void wait_threads()
        {
            // No acquisition was started yet, so there is nothing to wait for.
            if (this.taskDataProcess == null || this.taskMsgProcess == null)
                return;

            // Set the cursor as a wait cursor
            Cursor.Current = Cursors.WaitCursor;

            try
            {
                // Cancel the tasks if they are still running
                if (!this.taskDataProcess.IsCompleted)
                {
                    // Both branches cancel the same static source, so one Cancel reaches both
                    // loops. Calling Cancel again on an already-cancelled source has no further
                    // effect.
                    if (!this.taskDataProcess.IsCanceled)
                        source.Cancel();
                }

                if (!this.taskMsgProcess.IsCompleted)
                {
                    if (!this.taskMsgProcess.IsCanceled)
                        source.Cancel();
                }

                // The 30 s budget is checked once a second and only taskDataProcess is polled, so
                // a completion is noticed up to 1 s late. While this loop sleeps, the BeginInvoke
                // calls posted by the tasks wait in the UI queue and run after it returns.
                TimeSpan ts = TimeSpan.FromSeconds(30);
                DateTime startTime = DateTime.Now;

                while (DateTime.Now - startTime < ts)
                {
                    if (this.taskDataProcess.IsCompleted)
                        break;

                    Thread.Sleep(1000);
                }

                // Check end code of threads
                if (this.taskDataProcess.IsCompleted || this.taskMsgProcess.IsCanceled)
                    logWriter.LogWrite("Task closed successfully", false);
                else
                    logWriter.LogWrite("Task couldn't be completed", false);
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so callers such as stop_btn_Click and
                // disconnect_Click carry on with their remaining steps.
                logWriter.LogWrite(ex.ToString(), false);
            }
        }

        /// <summary>
        /// Uses reflection to write one "Name: value" line for each public instance field of the
        /// given type. For example, a field Count holding 3 yields "Count: 3\n". Properties and
        /// non-public fields are left out, and a null field prints nothing after the colon.
        /// </summary>
        private String struct_dump(object obj, Type type)
        {
            var result = "";

            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (var fi in fields) result += fi.Name + ": " + fi.GetValue(obj) + "\n";
            return result;
        }

        // Properly setup the dataGrid for each kind of technique
        private void setupDataGrid()
        {
            // We need slightly different labels between different FW versions
            bool is_vmp4 = ECLib.is_vmp4(infos.DeviceCode);

            // Both rows and columns are cleared, so rows from the previous technique never remain
            // under the new headers.
            data_grid.Rows.Clear();
            data_grid.Columns.Clear();

            // The column counts here must match the array lengths the parsers return, because
            // Rows.Add fills cells by position. OCV uses 2 columns on VMP4 and 3 otherwise; every
            // other technique uses 4.
            switch (technique_combo.SelectedItem.ToString())
            {
                case "OCV":
                    // If OCV technique selected, setup columns correctly
                    data_grid.ColumnCount = is_vmp4 ? 2 : 3;
                    data_grid.Columns[0].Name = "Time";
                    data_grid.Columns[1].Name = "Ewe";
                    if (!is_vmp4)
                        data_grid.Columns[2].Name = "Ece";
                    break;

                default: // Technique like CA and CP have the same output config
                    // Setup columns in the dataGrid
                    data_grid.ColumnCount = 4;
                    // Reached for every technique other than OCV, PEIS included.
                    data_grid.Columns[0].Name = "Time";
                    data_grid.Columns[1].Name = "Ewe";
                    data_grid.Columns[2].Name = "I";
                    data_grid.Columns[3].Name = "cycle";
                    break;
            }
        }

        // Setup the channel combo dialog with a list of all available channels
        private void setupChannels()
        {
            // The map has 15 slots, and BL_GetChannelsPlugged sets a non-zero byte in each slot
            // with a plugged channel.
            byte max_channel = 15;
            int[] pBoardVersion = new int[max_channel];
            byte[] pChannelsMap = new byte[max_channel];
            if (ECLib.BL_GetChannelsPlugged(conn_id, pChannelsMap, max_channel) == ECLib.ErrorCode.ERR_NOERROR)
            {
                // For each plugged slot i, a NIKITA device adds the text i+1 sixteen times, and
                // any other device adds i once. For example, with slots 0 and 2 plugged, a
                // non-NIKITA device lists "0" and "2", while a NIKITA lists sixteen "1" entries
                // then sixteen "3" entries.
                for (byte i = 0; i < max_channel; i++)
                    if (pChannelsMap[i] != 0)
                    {
                        // If this is a KBIO_DEV_NIKITA, add 16 entries for the channel
                        if (infos.DeviceCode == ECLib.DeviceType.KBIO_DEV_NIKITA)
                            for (int j = 0; j < 16; j++)
                            {
                                channel_combo.Items.Add((i + 1).ToString());
                            }
                        else
                        {
                            channel_combo.Items.Add(i.ToString());
                        }
                    }

                // Setting SelectedIndex raises SelectedIndexChanged, so
                // channel_combo_selection_changed parses the first entry into selected_channel.
                if (channel_combo.Items.Count > 0)
                {
                    // Auto select the first channel avalaible
                    channel_combo.SelectedIndex = 0;
                }

                // Runs only when the channel query succeeded, and uses the same map with a
                // 15-entry board-version array; reload_fw_check is passed straight through. A
                // failure is shown to the user, but the listed channels stay in the combo.
                ECLib.ErrorCode res = ECLib.BL_LoadFirmware(conn_id, pChannelsMap, pBoardVersion, max_channel, true, reload_fw_check.Checked, null, null);
                if (res != ECLib.ErrorCode.ERR_NOERROR)
                {
                    MessageBox.Show("Firmware load failed: " + Convert.ToString(res));
                }
            }
        }

        /// <summary>
        /// Row layout for OCV: column 0 is the high word of the tick count, column 1 the low word,
        /// column 2 Ewe, and column 3 Ece on non-VMP4 devices. With NbCols 4, row idx 2 starts at
        /// Buf[8].
        /// </summary>
        private String[] parseOcvData(ECLibData data, int idx)
        {
            bool is_vmp4 = ECLib.is_vmp4(infos.DeviceCode);

            // Calculate current row start offset based on the total number of column
            int row_index = idx * data.Infos.NbCols;

            // Prepare result output value
            String[] items = new String[is_vmp4 ? 2 : 3];

            // Get needed infos
            var ts_msw = data.Buf[row_index + 0];
            var ts_lsw = data.Buf[row_index + 1];
            var Ewe = data.Buf[row_index + 2];

            // The low word is cast to uint so its sign bit is not extended. With msw 1 and lsw -1
            // this gives 4294967296 + 4294967295 = 8589934591 ticks, where a signed add would give
            // 4294967295. Time is StartTime plus TimeBase times the tick count.
            long ts_converted = (((long)ts_msw << 32) + (uint)ts_lsw);
            double t = data.Infos.StartTime + (data.Curr.TimeBase * ts_converted);
            float ewe_f = 0;

            // Convert the ewe value into a singe value
            if (ECLib.BL_ConvertNumericIntoSingle(Ewe, ref ewe_f) == ECLib.ErrorCode.ERR_NOERROR)
            {
                // Time is written only together with a converted Ewe, so a failed Ewe conversion
                // leaves every cell null, and a failed Ece conversion leaves only the last cell
                // null.
                items[0] = t.ToString("F6");
                items[1] = ewe_f.ToString("F6");

                if (!is_vmp4)
                {
                    var Ece = data.Buf[row_index + 3];
                    float ece_f = 0;

                    if (ECLib.BL_ConvertNumericIntoSingle(Ece, ref ece_f) == ECLib.ErrorCode.ERR_NOERROR)
                        items[2] = ece_f.ToString("F6");
                }
            }

            return items;
        }

        /// <summary>
        /// Reads five buffer columns: the two tick-count words, Ewe, I, and the raw cycle number,
        /// which is printed as an integer without conversion.
        /// </summary>
        private String[] parseChronoData(ECLibData data, int idx)
        {
            // Calculate current row start offset based on the total number of column
            int row_index = idx * data.Infos.NbCols;

            String[] items = new String[0];

            // Get needed infos
            var ts_msw = data.Buf[row_index + 0];
            var ts_lsw = data.Buf[row_index + 1];
            var Ewe = data.Buf[row_index + 2];
            var I = data.Buf[row_index + 3];
            var cycle = data.Buf[row_index + 4];

            // The tick count is rebuilt with the same uint rule as in parseOcvData.
            long ts_converted = (((long)ts_msw << 32) + (uint)ts_lsw);
            double t = data.Infos.StartTime + (data.Curr.TimeBase * ts_converted);
            float ewe_f = 0;
            float i_f = 0;

            if (ECLib.BL_ConvertNumericIntoSingle(Ewe, ref ewe_f) == ECLib.ErrorCode.ERR_NOERROR
                && ECLib.BL_ConvertNumericIntoSingle(I, ref i_f) == ECLib.ErrorCode.ERR_NOERROR)
            {
                items = new String[4];
                items[0] = t.ToString("F6");
                items[1] = ewe_f.ToString("F6");
                items[2] = i_f.ToString("F6");
                items[3] = cycle.ToString();
            }

            return items;
        }

        private String[] parsePEISData(ECLibData data, int idx)
        {
            // PEIS rows are laid out as the chrono ones: Time, Ewe, I, cycle.
            return parseChronoData(data, idx);
        }
        
        /// <summary>
        /// Allocates an unmanaged block of 16 EccParam slots that loadTechnique frees after
        /// loading. The Define calls' return codes are not collected here, so this method returns
        /// ERR_NOERROR.
        /// </summary>
        private ECLib.ErrorCode setPEISParams(ref ECLib.EccParams parameters, ref String file)
        {
            ECLib.ErrorCode result = ECLib.ErrorCode.ERR_NOERROR;

            // Slot k lives at pparams + k × param_size, so len must equal the number of
            // definitions; here slot 15 starts at 15 × param_size, the last of 16.
            int param_size = Marshal.SizeOf(typeof(ECLib.EccParam));

            // The .ecc file name depends only on whether DeviceCode is a VMP4 device.
            file = ECLib.is_vmp4(infos.DeviceCode) ? "peis4.ecc" : "peis.ecc"; 

            //Define MANDATORY technique parameters
            parameters.len = 16;
            parameters.pparams = Marshal.AllocHGlobal(parameters.len * param_size);

            ECLib.BL_DefineBoolParameter("vs_initial", false, 0, parameters.pparams + param_size * 0);
            ECLib.BL_DefineBoolParameter("vs_final", false, 0, parameters.pparams + param_size * 1);
            ECLib.BL_DefineSglParameter("Initial_Voltage_step", 1.000f, 0, parameters.pparams + param_size * 2);
            ECLib.BL_DefineSglParameter("Final_Voltage_step", 1.000f, 0, parameters.pparams + param_size * 3);
            ECLib.BL_DefineSglParameter("Duration_step", 1.000f, 0, parameters.pparams + param_size * 4);
            ECLib.BL_DefineIntParameter("Step_number", 0, 0, parameters.pparams + param_size * 5);
            ECLib.BL_DefineSglParameter("Record_every_dT", 0.100f, 0, parameters.pparams + param_size * 6);
            ECLib.BL_DefineSglParameter("Record_every_dI", 0.010f, 0, parameters.pparams + param_size * 7);
            ECLib.BL_DefineSglParameter("Final_frequency", 100.000f, 0, parameters.pparams + param_size * 8);
            ECLib.BL_DefineSglParameter("Initial_frequency", 1.000f, 0, parameters.pparams + param_size * 9);
            ECLib.BL_DefineBoolParameter("sweep", true, 0, parameters.pparams + param_size * 10);
            ECLib.BL_DefineSglParameter("Amplitude_Voltage", 1.000f, 0, parameters.pparams + param_size * 11);
            ECLib.BL_DefineIntParameter("Frequency_number", 10, 0, parameters.pparams + param_size * 12);
            ECLib.BL_DefineIntParameter("Average_N_times", 1, 0, parameters.pparams + param_size * 13);
            ECLib.BL_DefineBoolParameter("Correction", true, 0, parameters.pparams + param_size * 14);
            ECLib.BL_DefineSglParameter("Wait_for_steady", 1.000f, 0, parameters.pparams + param_size * 15);

            return result;
        }

        /// <summary>
        /// Fills 4 slots. Each assignment replaces result, so the returned code is the one from the
        /// E_Range definition.
        /// </summary>
        private ECLib.ErrorCode setOCVParams(ref ECLib.EccParams parameters, ref String file)
        {
            ECLib.ErrorCode result = ECLib.ErrorCode.ERR_NOERROR;

            int param_size = Marshal.SizeOf(typeof(ECLib.EccParam));

            file = ECLib.is_vmp4(infos.DeviceCode) ? "ocv4.ecc" : "ocvN.ecc";

            // Define MANDATORY technique parameters
            parameters.len = 4;
            parameters.pparams = Marshal.AllocHGlobal(parameters.len * param_size);

            result = ECLib.BL_DefineSglParameter("Rest_time_T", 3.000f, 0, parameters.pparams + param_size * 0);
            result = ECLib.BL_DefineSglParameter("Record_every_dE", 0.100f, 0, parameters.pparams + param_size * 1);
            result = ECLib.BL_DefineSglParameter("Record_every_dT", 0.010f, 0, parameters.pparams + param_size * 2);
            result = ECLib.BL_DefineIntParameter("E_Range", 3, 0, parameters.pparams + param_size * 3);

            return result;
        }

        /// <summary>
        /// Combines every Define result into result with bitwise OR. Voltage_step, vs_initial and
        /// Duration_step each appear three times, with 0, 1 and 2 as the third argument; the
        /// single-valued parameters pass 0.
        /// </summary>
        private ECLib.ErrorCode setCAParams(ref ECLib.EccParams parameters, ref String file)
        {
            ECLib.ErrorCode result = ECLib.ErrorCode.ERR_NOERROR;

            int param_size = Marshal.SizeOf(typeof(ECLib.EccParam));

            file = ECLib.is_vmp4(infos.DeviceCode) ? "ca4.ecc" : "ca.ecc";

            // Define MANDATORY technique parameters
            parameters.len = 16;
            parameters.pparams = Marshal.AllocHGlobal(parameters.len * param_size);

            result |= ECLib.BL_DefineSglParameter("Voltage_step", 1.500f, 0, parameters.pparams + param_size * 0);
            result |= ECLib.BL_DefineBoolParameter("vs_initial", false, 0, parameters.pparams + param_size * 1);
            result |= ECLib.BL_DefineSglParameter("Duration_step", 0.100f, 0, parameters.pparams + param_size * 2);

            result |= ECLib.BL_DefineSglParameter("Voltage_step", -1.000f, 1, parameters.pparams + param_size * 3);
            result |= ECLib.BL_DefineBoolParameter("vs_initial", false, 1, parameters.pparams + param_size * 4);
            result |= ECLib.BL_DefineSglParameter("Duration_step", 0.200f, 1, parameters.pparams + param_size * 5);

            result |= ECLib.BL_DefineSglParameter("Voltage_step", 2.000f, 2, parameters.pparams + param_size * 6);
            result |= ECLib.BL_DefineBoolParameter("vs_initial", false, 2, parameters.pparams + param_size * 7);
            result |= ECLib.BL_DefineSglParameter("Duration_step", 0.100f, 2, parameters.pparams + param_size * 8);

            result |= ECLib.BL_DefineIntParameter("Step_number", 2, 0, parameters.pparams + param_size * 9);
            result |= ECLib.BL_DefineIntParameter("N_Cycles", 0, 0, parameters.pparams + param_size * 10);
            result |= ECLib.BL_DefineSglParameter("Record_every_dI", 0.100f, 0, parameters.pparams + param_size * 11);
            result |= ECLib.BL_DefineSglParameter("Record_every_dT", 0.010f, 0, parameters.pparams + param_size * 12);
            result |= ECLib.BL_DefineIntParameter("I_Range", 12, 0, parameters.pparams + param_size * 13);
            result |= ECLib.BL_DefineIntParameter("E_Range", 3, 0, parameters.pparams + param_size * 14);
            result |= ECLib.BL_DefineIntParameter("Bandwidth", 5, 0, parameters.pparams + param_size * 15);

            return result;
        }

        /// <summary>
        /// Uses the same 16-slot layout as setCAParams, with Current_step in place of Voltage_step
        /// and Record_every_dE in place of Record_every_dI. The Define results are not collected,
        /// so it returns ERR_NOERROR.
        /// </summary>
        private ECLib.ErrorCode setCPParams(ref ECLib.EccParams parameters, ref String file)
        {
            ECLib.ErrorCode result = ECLib.ErrorCode.ERR_NOERROR;

            int param_size = Marshal.SizeOf(typeof(ECLib.EccParam));

            file = ECLib.is_vmp4(infos.DeviceCode) ? "cp4.ecc" : "cp.ecc";

            // Define MANDATORY technique parameters
            parameters.len = 16;
            parameters.pparams = Marshal.AllocHGlobal(parameters.len * param_size);

            ECLib.BL_DefineSglParameter("Current_step", 0.002f, 0, parameters.pparams + param_size * 0);
            ECLib.BL_DefineBoolParameter("vs_initial", false, 0, parameters.pparams + param_size * 1);
            ECLib.BL_DefineSglParameter("Duration_step", 0.100f, 0, parameters.pparams + param_size * 2);

            ECLib.BL_DefineSglParameter("Current_step", -0.001f, 1, parameters.pparams + param_size * 3);
            ECLib.BL_DefineBoolParameter("vs_initial", false, 1, parameters.pparams + param_size * 4);
            ECLib.BL_DefineSglParameter("Duration_step", 0.200f, 1, parameters.pparams + param_size * 5);

            ECLib.BL_DefineSglParameter("Current_step", 0.004f, 2, parameters.pparams + param_size * 6);
            ECLib.BL_DefineBoolParameter("vs_initial", false, 2, parameters.pparams + param_size * 7);
            ECLib.BL_DefineSglParameter("Duration_step", 0.100f, 2, parameters.pparams + param_size * 8);

            ECLib.BL_DefineIntParameter("Step_number", 2, 0, parameters.pparams + param_size * 9);
            ECLib.BL_DefineIntParameter("N_Cycles", 0, 0, parameters.pparams + param_size * 10);
            ECLib.BL_DefineSglParameter("Record_every_dE", 0.100f, 0, parameters.pparams + param_size * 11);
            ECLib.BL_DefineSglParameter("Record_every_dT", 0.010f, 0, parameters.pparams + param_size * 12);
            ECLib.BL_DefineIntParameter("I_Range", 8, 0, parameters.pparams + param_size * 13);
            ECLib.BL_DefineIntParameter("E_Range", 3, 0, parameters.pparams + param_size * 14);
            ECLib.BL_DefineIntParameter("Bandwidth", 5, 0, parameters.pparams + param_size * 15);

            return result;
        }

        /// <summary>
        /// Dispatches on the combo text to a set*Params method, loads the resulting block on
        /// selected_channel, then frees the unmanaged memory on both branches. The returned code
        /// gates start_btn_Click.
        /// </summary>
        private ECLib.ErrorCode loadTechnique()
        {
            // Setup data and parameters
            String file = "";

            String technique = technique_combo.SelectedItem.ToString();

            ECLib.ErrorCode ret = ECLib.ErrorCode.ERR_NOERROR;
            // parameters starts zeroed, so for a technique name not listed below, len stays 0 and
            // file stays empty, which sends control to the else branch.
            ECLib.EccParams parameters = new ECLib.EccParams();

            switch (technique)
            {
                case "OCV":
                    ret = setOCVParams(ref parameters, ref file);
                    break;
                case "ChronoPotentiometry":
                    ret = setCPParams(ref parameters, ref file);
                    break;
                case "ChronoAmperometry":
                    ret = setCAParams(ref parameters, ref file);
                    break;
                case "PEIS":
                    ret = setPEISParams(ref parameters, ref file);
                    break;
            }

            // Load technique using previously defined parameters
            if (selected_channel != 255 && parameters.len != 0 && file.Length != 0 && ret == ECLib.ErrorCode.ERR_NOERROR)
            {
                ret = ECLib.BL_LoadTechnique(conn_id, selected_channel, file, parameters, true, true, show_params.Checked);
            }
            else
            {
                MessageBox.Show("Error setting a parameter: " + ret);
                // Nothing was loaded, so Start must not go on even when every definition succeeded.
                if (ret == ECLib.ErrorCode.ERR_NOERROR)
                    ret = ECLib.ErrorCode.ERR_INVALIDPARAMETERS;
            }

            // Free memory
            Marshal.FreeHGlobal(parameters.pparams);

            return ret;
        }

        /// <summary>
        /// The Info and Current Values buttons are enabled only while the combo has items. Any
        /// failure in the parse below, such as a null SelectedItem or non-numeric text, sets
        /// selected_channel back to 255; for example, "15" becomes channel 15.
        /// </summary>
        private void channel_combo_selection_changed(object sender, EventArgs e)
        {
            bool empty = channel_combo.Items.Count == 0;

            channel_info_btn.Enabled = !empty;
            channel_values_btn.Enabled = !empty;

            try
            {
                selected_channel = (byte)Int32.Parse(channel_combo.SelectedItem.ToString());
                logWriter.LogWrite("Auto selected channel " + selected_channel, false);
            }
            catch
            {
                selected_channel = 255;
            }
        }

        /// <summary>
        /// Disconnecting first stops the channel and releases the handle before the form closes.
        /// </summary>
        private void quit_Click(object sender, EventArgs e)
        {
            disconnect_Click(sender, e);
            this.Close();
        }

        /// <summary>
        /// An empty address returns at once. On success, conn_id and infos are filled by reference,
        /// and setupChannels and setupDataGrid run in that order, both reading infos.
        /// </summary>
        private void connect_Click(object sender, EventArgs e)
        {
            if (ip_textbox.Text.Length == 0)
                return;

            // On failure conn_id and the controls are left unchanged, and only a message box
            // reports the error code.
            ECLib.ErrorCode res = ECLib.BL_Connect(ip_textbox.Text, 9, ref conn_id, ref infos);
            if (res == ECLib.ErrorCode.ERR_NOERROR)
            {
                connect_btn.Enabled = false;
                disconnect_btn.Enabled = true;
                information_btn.Enabled = true;
                connect_radio.Checked = true;
                connect_radio.Text = "Connected";
                logWriter.LogWrite("Connected, id = " + conn_id + ".", false);
                setupChannels();
                setupDataGrid();

            }
            else
            {
                MessageBox.Show("Couldn't connect to the device at address " + ip_textbox.Text + ": " + res);
            }
        }

        /// <summary>
        /// Also reached from quit_Click, RunCleanupProcess and worker_completed, even when no
        /// acquisition is running. Stopping first cancels both loops before the handle is closed,
        /// and conn_id is then set to -1, which callbacks still in the queue check.
        /// </summary>
        private void disconnect_Click(object sender, EventArgs e)
        {
            // If an acquisition is in progress, stop it
            stop_btn_Click(sender, e);

            ECLib.BL_Disconnect(conn_id);
            conn_id = -1;
            logWriter.LogWrite("Disconnected.", false);

            connect_btn.Enabled = true;
            disconnect_btn.Enabled = false;
            information_btn.Enabled = false;
            connect_radio.Checked = false;
            connect_radio.Text = "Disconnected";
            // Clearing the channels here means setupChannels, called on the next connect, starts
            // from an empty list.
            channel_combo.Items.Clear();
            data_grid.Rows.Clear();
        }

        /// <summary>
        /// Reached only while connected; the guard returns before showing infos when conn_id is -1.
        /// </summary>
        private void information_Click(object sender, EventArgs e)
        {
            if (conn_id == -1)
                return;

            MessageBox.Show(struct_dump(infos, typeof(ECLib.DeviceInfo)));
        }

        /// <summary>
        /// There is no conn_id check here; the button is enabled only while the channel combo has
        /// items, which disconnect_Click clears.
        /// </summary>
        private void channel_info_Click(object sender, EventArgs e)
        {
            ECLib.ChannelInfo chnl_infos = new ECLib.ChannelInfo();
            ECLib.ErrorCode res = ECLib.BL_GetChannelInfos(conn_id, selected_channel, ref chnl_infos);
            if (res != ECLib.ErrorCode.ERR_NOERROR)
            {
                MessageBox.Show("Get channel info failed: " + Convert.ToString(res));
                return;
            }

            MessageBox.Show(struct_dump(chnl_infos, typeof(ECLib.ChannelInfo)));
        }

        private void channel_values_Click(object sender, EventArgs e)
        {
            ECLib.CurrentValues current_values = new ECLib.CurrentValues();
            ECLib.ErrorCode res = ECLib.BL_GetCurrentValues(conn_id, selected_channel, ref current_values);
            if (res != ECLib.ErrorCode.ERR_NOERROR)
                MessageBox.Show("Get channel info failed: " + Convert.ToString(res));
            else
            {
                MessageBox.Show(struct_dump(current_values, typeof(ECLib.CurrentValues)));
            }
        }

        private void start_btn_Click(object sender, EventArgs e)
        {
            // Starts the channel only when loadTechnique returns ERR_NOERROR, which also requires
            // a selected channel and a non-empty parameter block.
            ECLib.ErrorCode ret = loadTechnique();
            if (ret != ECLib.ErrorCode.ERR_NOERROR)
                MessageBox.Show("Error loading technique: " + ret);
            else
            {
                ret = ECLib.BL_StartChannel(conn_id, selected_channel);
                if (ret == ECLib.ErrorCode.ERR_NOERROR)
                {
                    ack_start_btn.Enabled = false;
                    ack_stop_btn.Enabled = true;
                    ack_state_radio.Checked = true;
                    ack_state_radio.Text = "Started";
                    data_grid.Rows.Clear();
                    in_acquisition = true;

                    // New Task model
                    source = new CancellationTokenSource();
                    token = source.Token;
                    // Each field holds its task before the task runs, so the loop's finally disposes that task.
                    taskMsgProcess = new Task(() => MessageProcessor(new ECLibThreadWork { id = conn_id, channel = selected_channel }, token));
                    taskMsgProcess.Start();
                    taskDataProcess = new Task(() => DataProcessor(new ECLibThreadWork { id = conn_id, channel = selected_channel }, token));
                    taskDataProcess.Start();
                }
                else
                {
                    MessageBox.Show("Couldn't start acquisition");
                }
            }
        }

        /// <summary>
        /// Called from the Stop button, disconnect_Click, RunCleanupProcess and worker_completed.
        /// wait_threads runs first so polling ends before the channel is stopped. The return code
        /// of BL_StopChannel is not checked.
        /// </summary>
        private void stop_btn_Click(object sender, EventArgs e)
        {
            wait_threads();

            ECLib.BL_StopChannel(conn_id, selected_channel);
            in_acquisition = false;
            ack_start_btn.Enabled = true;
            ack_stop_btn.Enabled = false;
            ack_state_radio.Checked = false;
            ack_state_radio.Text = "Stopped";
        }

        private void copy_btn_Click(object sender, EventArgs e)
        {
            // SelectAll is needed because GetClipboardContent copies only the selected cells, so
            // this copies the whole grid.
            data_grid.SelectAll();
            Clipboard.SetDataObject(data_grid.GetClipboardContent());
        }

        /// <summary>
        /// Runs on a pool thread and never touches controls directly. Each batch and the final
        /// status reach the UI thread through BeginInvoke, which queues the call and returns
        /// without waiting.
        /// </summary>
        private void DataProcessor(ECLibThreadWork work, CancellationToken token)
        {
            // Initialize the error code
            ECLib.ErrorCode result = ECLib.ErrorCode.ERR_NOERROR;

            try
            {
                bool is_last = false;
                ECLib.DataInfos dataInfos = new ECLib.DataInfos();
                ECLib.CurrentValues current_values = new ECLib.CurrentValues();

                while (!token.IsCancellationRequested && !is_last)
                {
                    // A new array on each pass is required because BeginInvoke queues ProcessData
                    // for later; a shared buffer could be overwritten by the next BL_GetData
                    // before the UI thread parses it.
                    int[] data = new int[1000];

                    result = ECLib.BL_GetData(work.id, work.channel, data, ref dataInfos, ref current_values);

                    if (result == ECLib.ErrorCode.ERR_NOERROR)
                    {
                        if (dataInfos.NbRows != 0 && dataInfos.NbCols != 0)
                        {
                            // Process the acquired data on the UI thread
                            BeginInvoke(new Action<ECLibData>(ProcessData), new ECLibData
                            {
                                Infos = dataInfos,
                                Curr = current_values,
                                Buf = data
                            });
                        }

                        // Stop when the technique ends
                        if (current_values.State != ECLib.ChannelState.KBIO_STATE_RUN)
                            is_last = true;
                    }
                    else
                    {
                        // An error ends the loop with result holding that code, which is passed to
                        // RunCleanupProcess with index 1 to mark the data task.
                        is_last = true;
                    }
                }
            
                // Perform subsequent task using task results, on the UI thread
                BeginInvoke(new Action<int, ECLib.ErrorCode>(RunCleanupProcess), 1, result);
            }
            finally
            {
                // Dispose the task once it has completed
                taskDataProcess.ContinueWith(t => t.Dispose());
            }
        }

        // Function to handle the parsed acquistion data
        private void ProcessData(ECLibData data)
        {
            // Runs on the UI thread through BeginInvoke and does the same work as
            // data_worker_ProgressChanged, but has no cancellation check, so batches queued before
            // a stop are still added to the grid.
            for (int i = 0; i < data.Infos.NbRows; i++)
            {
                String[] parsedData = new String[0];

                switch (data.Infos.TechniqueID)
                {
                    case ECLib.TechniqueIdentifier.KBIO_TECHID_OCV:
                        parsedData = parseOcvData(data, i);
                        break;
                    case ECLib.TechniqueIdentifier.KBIO_TECHID_CA:
                    case ECLib.TechniqueIdentifier.KBIO_TECHID_CP:
                        parsedData = parseChronoData(data, i);
                        break;
                    case ECLib.TechniqueIdentifier.KBIO_TECHID_PEIS:
                        parsedData = parsePEISData(data, i);
                        break;
                }

                if (parsedData.Length != 0)
                    data_grid.Rows.Add(parsedData);
            }

            //update number of data points displayed
            points_count_label.Text = data_grid.Rows.Count.ToString();
        }

        private void MessageProcessor(ECLibThreadWork work, CancellationToken token)
        {
            // Initialize the error code
            ECLib.ErrorCode result = ECLib.ErrorCode.ERR_NOERROR;

            try
            {
                // The buffer size goes in as 512. BL_GetMessage may return a smaller length, which
                // the logging below uses and which is reset before the next call.
                int szBuffer = 512;
                byte[] message = new byte[szBuffer];

                while (!token.IsCancellationRequested)
                {
                    result = ECLib.BL_GetMessage(work.id, work.channel, message, ref szBuffer);

                    if (result == ECLib.ErrorCode.ERR_NOERROR && message[0] != 0)
                    {
                        // Only the first szBuffer bytes are decoded as ASCII, so stale bytes from
                        // a longer earlier message are not logged.
                        logWriter.LogWrite(Encoding.ASCII.GetString(message, 0, szBuffer), false);
                    }
                    else if (result != ECLib.ErrorCode.ERR_NOERROR)
                        break; // Stop on error

                    szBuffer = message.Length;

                    // The 100 ms pause sets the polling rate. A cancel is seen at the next loop
                    // check, and the loop then posts RunCleanupProcess with index 0 and the last
                    // result.
                    Thread.Sleep(100);
                }

                // Perform subsequent task using task results, on the UI thread
                BeginInvoke(new Action<int, ECLib.ErrorCode>(RunCleanupProcess), 0, result);
            }
            finally
            {
                // Dispose the task once it has completed
                taskMsgProcess.ContinueWith(t => t.Dispose());
            }
        }

        /// <summary>
        /// Runs once for each finished loop, on the UI thread. For a normal end, the data loop
        /// posts index 1 with ERR_NOERROR, which calls stop_btn_Click; that cancels the token, so
        /// the message loop then posts index 0 and reaches stop_btn_Click a second time.
        /// </summary>
        private void RunCleanupProcess(int taskIndex, ECLib.ErrorCode eResult)
        {
            // If the connection is lost stop the method
            if (conn_id == -1)
                return;

            // taskIndex 0 means the message task and any other value the data task, matching the
            // constants the two loops pass.
            string thread_source = taskIndex == 0 ? "Message" : "Data";

            // Log and Write the result message
            logWriter.LogWrite(thread_source + " thread finished with status " + eResult, false);

            // If result is an error force a deconnection
            if (eResult != ECLib.ErrorCode.ERR_NOERROR)
            {
                // Close the other thread
                string other_thread_source = taskIndex != 0 ? "data" : "message";
                string message = String.Format("An error occured in the " + thread_source
                    + " thread, abort the " + other_thread_source + " thread.\r\nThis could freeze the UI for ~20s.");

                // Log it
                logWriter.LogWrite(message, false);

                // Wait for threads to be cleaned up
                wait_threads();

                // Force a disconnection
                disconnect_Click(this, new EventArgs());
                return;
            }

            // Force a stop the of acquisition
            stop_btn_Click(this, new EventArgs());
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components is disposed only on the managed path, and only when the designer created
            // it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.data_worker = new System.ComponentModel.BackgroundWorker();
            this.log_box = new System.Windows.Forms.RichTextBox();
            this.data_grid = new System.Windows.Forms.DataGridView();
            this.copy_btn = new System.Windows.Forms.Button();
            this.quit_btn = new System.Windows.Forms.Button();
            this.points_count_label = new System.Windows.Forms.Label();
            this.points_label = new System.Windows.Forms.Label();
            this.data_group = new System.Windows.Forms.GroupBox();
            this.msg_worker = new System.ComponentModel.BackgroundWorker();
            this.show_params = new System.Windows.Forms.CheckBox();
            this.ack_state_radio = new System.Windows.Forms.RadioButton();
            this.ack_stop_btn = new System.Windows.Forms.Button();
            this.ack_start_btn = new System.Windows.Forms.Button();
            this.channel_values_btn = new System.Windows.Forms.Button();
            this.channel_info_btn = new System.Windows.Forms.Button();
            this.technique_combo = new System.Windows.Forms.ComboBox();
            this.channel_combo = new System.Windows.Forms.ComboBox();
            this.technique_label = new System.Windows.Forms.Label();
            this.channel_label = new System.Windows.Forms.Label();
            this.reload_fw_check = new System.Windows.Forms.CheckBox();
            this.connect_radio = new System.Windows.Forms.RadioButton();
            this.information_btn = new System.Windows.Forms.Button();
            this.disconnect_btn = new System.Windows.Forms.Button();
            this.connect_btn = new System.Windows.Forms.Button();
            this.ip_label = new System.Windows.Forms.Label();
            this.ip_textbox = new System.Windows.Forms.TextBox();
            this.techniques_group = new System.Windows.Forms.GroupBox();
            this.connection_group = new System.Windows.Forms.GroupBox();
            ((System.ComponentModel.ISupportInitialize)(this.data_grid)).BeginInit();
            this.data_group.SuspendLayout();
            this.techniques_group.SuspendLayout();
            this.connection_group.SuspendLayout();
            this.SuspendLayout();
            // 
            // data_worker
            // 
            this.data_worker.WorkerReportsProgress = true;
            this.data_worker.WorkerSupportsCancellation = true;
            // 
            // log_box
            // 
            this.log_box.Location = new System.Drawing.Point(9, 263);
            this.log_box.Margin = new System.Windows.Forms.Padding(4);
            this.log_box.Name = "log_box";
            this.log_box.Size = new System.Drawing.Size(692, 116);
            this.log_box.TabIndex = 7;
            this.log_box.Text = "";
            // 
            // data_grid
            // 
            this.data_grid.AllowUserToAddRows = false;
            this.data_grid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.data_grid.Location = new System.Drawing.Point(9, 25);
            this.data_grid.Margin = new System.Windows.Forms.Padding(4);
            this.data_grid.Name = "data_grid";
            this.data_grid.RowHeadersWidth = 51;
            this.data_grid.Size = new System.Drawing.Size(693, 230);
            this.data_grid.TabIndex = 6;
            // 
            // copy_btn
            // 
            this.copy_btn.Location = new System.Drawing.Point(192, 388);
            this.copy_btn.Margin = new System.Windows.Forms.Padding(4);
            this.copy_btn.Name = "copy_btn";
            this.copy_btn.Size = new System.Drawing.Size(100, 28);
            this.copy_btn.TabIndex = 5;
            this.copy_btn.Text = "Copy";
            this.copy_btn.UseVisualStyleBackColor = true;
            this.copy_btn.Click += new System.EventHandler(this.copy_btn_Click);
            // 
            // quit_btn
            // 
            this.quit_btn.Location = new System.Drawing.Point(603, 388);
            this.quit_btn.Margin = new System.Windows.Forms.Padding(4);
            this.quit_btn.Name = "quit_btn";
            this.quit_btn.Size = new System.Drawing.Size(100, 28);
            this.quit_btn.TabIndex = 4;
            this.quit_btn.Text = "Quit";
            this.quit_btn.UseVisualStyleBackColor = true;
            this.quit_btn.Click += new System.EventHandler(this.quit_Click);
            // 
            // points_count_label
            // 
            this.points_count_label.AutoSize = true;
            this.points_count_label.Location = new System.Drawing.Point(95, 394);
            this.points_count_label.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.points_count_label.Name = "points_count_label";
            this.points_count_label.Size = new System.Drawing.Size(14, 16);
            this.points_count_label.TabIndex = 3;
            this.points_count_label.Text = "0";
            // 
            // points_label
            // 
            this.points_label.AutoSize = true;
            this.points_label.Location = new System.Drawing.Point(33, 394);
            this.points_label.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.points_label.Name = "points_label";
            this.points_label.Size = new System.Drawing.Size(47, 16);
            this.points_label.TabIndex = 2;
            this.points_label.Text = "Points:";
            // 
            // data_group
            // 
            this.data_group.Controls.Add(this.log_box);
            this.data_group.Controls.Add(this.data_grid);
            this.data_group.Controls.Add(this.copy_btn);
            this.data_group.Controls.Add(this.quit_btn);
            this.data_group.Controls.Add(this.points_count_label);
            this.data_group.Controls.Add(this.points_label);
            this.data_group.Location = new System.Drawing.Point(13, 341);
            this.data_group.Margin = new System.Windows.Forms.Padding(4);
            this.data_group.Name = "data_group";
            this.data_group.Padding = new System.Windows.Forms.Padding(4);
            this.data_group.Size = new System.Drawing.Size(711, 420);
            this.data_group.TabIndex = 3;
            this.data_group.TabStop = false;
            this.data_group.Text = "Data";
            // 
            // msg_worker
            // 
            this.msg_worker.WorkerReportsProgress = true;
            this.msg_worker.WorkerSupportsCancellation = true;
            // 
            // show_params
            // 
            this.show_params.AutoSize = true;
            this.show_params.Location = new System.Drawing.Point(384, 122);
            this.show_params.Margin = new System.Windows.Forms.Padding(4);
            this.show_params.Name = "show_params";
            this.show_params.Size = new System.Drawing.Size(134, 20);
            this.show_params.TabIndex = 9;
            this.show_params.Text = "Show parameters";
            this.show_params.UseVisualStyleBackColor = true;
            // 
            // ack_state_radio
            // 
            this.ack_state_radio.AutoCheck = false;
            this.ack_state_radio.AutoSize = true;
            this.ack_state_radio.Location = new System.Drawing.Point(37, 122);
            this.ack_state_radio.Margin = new System.Windows.Forms.Padding(4);
            this.ack_state_radio.Name = "ack_state_radio";
            this.ack_state_radio.Size = new System.Drawing.Size(80, 20);
            this.ack_state_radio.TabIndex = 7;
            this.ack_state_radio.TabStop = true;
            this.ack_state_radio.Text = "Stopped";
            this.ack_state_radio.UseVisualStyleBackColor = true;
            // 
            // ack_stop_btn
            // 
            this.ack_stop_btn.Enabled = false;
            this.ack_stop_btn.Location = new System.Drawing.Point(275, 118);
            this.ack_stop_btn.Margin = new System.Windows.Forms.Padding(4);
            this.ack_stop_btn.Name = "ack_stop_btn";
            this.ack_stop_btn.Size = new System.Drawing.Size(100, 28);
            this.ack_stop_btn.TabIndex = 8;
            this.ack_stop_btn.Text = "Stop";
            this.ack_stop_btn.UseVisualStyleBackColor = true;
            this.ack_stop_btn.Click += new System.EventHandler(this.stop_btn_Click);
            // 
            // ack_start_btn
            // 
            this.ack_start_btn.Location = new System.Drawing.Point(167, 118);
            this.ack_start_btn.Margin = new System.Windows.Forms.Padding(4);
            this.ack_start_btn.Name = "ack_start_btn";
            this.ack_start_btn.Size = new System.Drawing.Size(100, 28);
            this.ack_start_btn.TabIndex = 7;
            this.ack_start_btn.Text = "Start";
            this.ack_start_btn.UseVisualStyleBackColor = true;
            this.ack_start_btn.Click += new System.EventHandler(this.start_btn_Click);
            // 
            // channel_values_btn
            // 
            this.channel_values_btn.Enabled = false;
            this.channel_values_btn.Location = new System.Drawing.Point(531, 30);
            this.channel_values_btn.Margin = new System.Windows.Forms.Padding(4);
            this.channel_values_btn.Name = "channel_values_btn";
            this.channel_values_btn.Size = new System.Drawing.Size(172, 28);
            this.channel_values_btn.TabIndex = 7;
            this.channel_values_btn.Text = "Current Values";
            this.channel_values_btn.UseVisualStyleBackColor = true;
            this.channel_values_btn.Click += new System.EventHandler(this.channel_values_Click);
            // 
            // channel_info_btn
            // 
            this.channel_info_btn.Enabled = false;
            this.channel_info_btn.Location = new System.Drawing.Point(423, 30);
            this.channel_info_btn.Margin = new System.Windows.Forms.Padding(4);
            this.channel_info_btn.Name = "channel_info_btn";
            this.channel_info_btn.Size = new System.Drawing.Size(100, 28);
            this.channel_info_btn.TabIndex = 6;
            this.channel_info_btn.Text = "Info";
            this.channel_info_btn.UseVisualStyleBackColor = true;
            this.channel_info_btn.Click += new System.EventHandler(this.channel_info_Click);
            // 
            // technique_combo
            // 
            this.technique_combo.DisplayMember = "OCV";
            this.technique_combo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.technique_combo.FormattingEnabled = true;
            this.technique_combo.Items.AddRange(new object[] {
            "OCV",
            "ChronoAmperometry",
            "ChronoPotentiometry",
            "PEIS"});
            this.technique_combo.Location = new System.Drawing.Point(145, 70);
            this.technique_combo.Margin = new System.Windows.Forms.Padding(4);
            this.technique_combo.Name = "technique_combo";
            this.technique_combo.Size = new System.Drawing.Size(556, 24);
            this.technique_combo.TabIndex = 5;
            // 
            // channel_combo
            // 
            this.channel_combo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.channel_combo.FormattingEnabled = true;
            this.channel_combo.Location = new System.Drawing.Point(145, 32);
            this.channel_combo.Margin = new System.Windows.Forms.Padding(4);
            this.channel_combo.Name = "channel_combo";
            this.channel_combo.Size = new System.Drawing.Size(160, 24);
            this.channel_combo.TabIndex = 4;
            this.channel_combo.SelectedIndexChanged += new System.EventHandler(this.channel_combo_selection_changed);
            // 
            // technique_label
            // 
            this.technique_label.AutoSize = true;
            this.technique_label.Location = new System.Drawing.Point(33, 74);
            this.technique_label.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.technique_label.Name = "technique_label";
            this.technique_label.Size = new System.Drawing.Size(71, 16);
            this.technique_label.TabIndex = 3;
            this.technique_label.Text = "Technique";
            // 
            // channel_label
            // 
            this.channel_label.AutoSize = true;
            this.channel_label.Location = new System.Drawing.Point(33, 36);
            this.channel_label.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.channel_label.Name = "channel_label";
            this.channel_label.Size = new System.Drawing.Size(56, 16);
            this.channel_label.TabIndex = 2;
            this.channel_label.Text = "Channel";
            // 
            // reload_fw_check
            // 
            this.reload_fw_check.AutoSize = true;
            this.reload_fw_check.Location = new System.Drawing.Point(333, 30);
            this.reload_fw_check.Margin = new System.Windows.Forms.Padding(4);
            this.reload_fw_check.Name = "reload_fw_check";
            this.reload_fw_check.Size = new System.Drawing.Size(132, 20);
            this.reload_fw_check.TabIndex = 6;
            this.reload_fw_check.Text = "Reload Firmware";
            this.reload_fw_check.UseVisualStyleBackColor = true;
            // 
            // connect_radio
            // 
            this.connect_radio.AutoCheck = false;
            this.connect_radio.AutoSize = true;
            this.connect_radio.Location = new System.Drawing.Point(185, 100);
            this.connect_radio.Margin = new System.Windows.Forms.Padding(4);
            this.connect_radio.Name = "connect_radio";
            this.connect_radio.Size = new System.Drawing.Size(111, 20);
            this.connect_radio.TabIndex = 5;
            this.connect_radio.Text = "Disconnected";
            this.connect_radio.UseVisualStyleBackColor = true;
            // 
            // information_btn
            // 
            this.information_btn.Enabled = false;
            this.information_btn.Location = new System.Drawing.Point(37, 96);
            this.information_btn.Margin = new System.Windows.Forms.Padding(4);
            this.information_btn.Name = "information_btn";
            this.information_btn.Size = new System.Drawing.Size(100, 28);
            this.information_btn.TabIndex = 4;
            this.information_btn.Text = "Information";
            this.information_btn.UseVisualStyleBackColor = true;
            this.information_btn.Click += new System.EventHandler(this.information_Click);
            // 
            // disconnect_btn
            // 
            this.disconnect_btn.Enabled = false;
            this.disconnect_btn.Location = new System.Drawing.Point(37, 60);
            this.disconnect_btn.Margin = new System.Windows.Forms.Padding(4);
            this.disconnect_btn.Name = "disconnect_btn";
            this.disconnect_btn.Size = new System.Drawing.Size(100, 28);
            this.disconnect_btn.TabIndex = 3;
            this.disconnect_btn.Text = "Disconnect";
            this.disconnect_btn.UseVisualStyleBackColor = true;
            this.disconnect_btn.Click += new System.EventHandler(this.disconnect_Click);
            // 
            // connect_btn
            // 
            this.connect_btn.Location = new System.Drawing.Point(37, 25);
            this.connect_btn.Margin = new System.Windows.Forms.Padding(4);
            this.connect_btn.Name = "connect_btn";
            this.connect_btn.Size = new System.Drawing.Size(100, 28);
            this.connect_btn.TabIndex = 2;
            this.connect_btn.Text = "Connect";
            this.connect_btn.UseVisualStyleBackColor = true;
            this.connect_btn.Click += new System.EventHandler(this.connect_Click);
            // 
            // ip_label
            // 
            this.ip_label.AutoSize = true;
            this.ip_label.Location = new System.Drawing.Point(157, 31);
            this.ip_label.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.ip_label.Name = "ip_label";
            this.ip_label.Size = new System.Drawing.Size(22, 16);
            this.ip_label.TabIndex = 1;
            this.ip_label.Text = "IP:";
            // 
            // ip_textbox
            // 
            this.ip_textbox.Location = new System.Drawing.Point(192, 27);
            this.ip_textbox.Margin = new System.Windows.Forms.Padding(4);
            this.ip_textbox.Name = "ip_textbox";
            this.ip_textbox.Size = new System.Drawing.Size(132, 22);
            this.ip_textbox.TabIndex = 0;
            this.ip_textbox.Text = "192.168.10.35";
            // 
            // techniques_group
            // 
            this.techniques_group.Controls.Add(this.show_params);
            this.techniques_group.Controls.Add(this.ack_state_radio);
            this.techniques_group.Controls.Add(this.ack_stop_btn);
            this.techniques_group.Controls.Add(this.ack_start_btn);
            this.techniques_group.Controls.Add(this.channel_values_btn);
            this.techniques_group.Controls.Add(this.channel_info_btn);
            this.techniques_group.Controls.Add(this.technique_combo);
            this.techniques_group.Controls.Add(this.channel_combo);
            this.techniques_group.Controls.Add(this.technique_label);
            this.techniques_group.Controls.Add(this.channel_label);
            this.techniques_group.Location = new System.Drawing.Point(13, 180);
            this.techniques_group.Margin = new System.Windows.Forms.Padding(4);
            this.techniques_group.Name = "techniques_group";
            this.techniques_group.Padding = new System.Windows.Forms.Padding(4);
            this.techniques_group.Size = new System.Drawing.Size(711, 154);
            this.techniques_group.TabIndex = 4;
            this.techniques_group.TabStop = false;
            this.techniques_group.Text = "Techniques";
            // 
            // connection_group
            // 
            this.connection_group.Controls.Add(this.reload_fw_check);
            this.connection_group.Controls.Add(this.connect_radio);
            this.connection_group.Controls.Add(this.information_btn);
            this.connection_group.Controls.Add(this.disconnect_btn);
            this.connection_group.Controls.Add(this.connect_btn);
            this.connection_group.Controls.Add(this.ip_label);
            this.connection_group.Controls.Add(this.ip_textbox);
            this.connection_group.Location = new System.Drawing.Point(13, 13);
            this.connection_group.Margin = new System.Windows.Forms.Padding(4);
            this.connection_group.Name = "connection_group";
            this.connection_group.Padding = new System.Windows.Forms.Padding(4);
            this.connection_group.Size = new System.Drawing.Size(711, 160);
            this.connection_group.TabIndex = 2;
            this.connection_group.TabStop = false;
            this.connection_group.Text = "Connection";
            // 
            // ECLibNoBGT
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(731, 770);
            this.Controls.Add(this.data_group);
            this.Controls.Add(this.techniques_group);
            this.Controls.Add(this.connection_group);
            this.Name = "ECLibNoBGT";
            this.Text = "No Background Thread";
            ((System.ComponentModel.ISupportInitialize)(this.data_grid)).EndInit();
            this.data_group.ResumeLayout(false);
            this.data_group.PerformLayout();
            this.techniques_group.ResumeLayout(false);
            this.techniques_group.PerformLayout();
            this.connection_group.ResumeLayout(false);
            this.connection_group.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// Carries one BL_GetData batch from the polling loop to the UI thread. Infos gives NbRows,
        /// NbCols, TechniqueID and StartTime, Curr gives TimeBase and the channel state, and Buf
        /// holds the 1000-int row-major values.
        /// </summary>
        private class ECLibData
        {
            public ECLib.DataInfos Infos { get; set; }
            public ECLib.CurrentValues Curr { get; set; }
            public int[] Buf { get; set; }
        }

        /// <summary>
        /// Holds the connection handle and channel a polling loop uses; it is built when each task
        /// starts, so the loop keeps these values even if the form's fields change later.
        /// </summary>
        private class ECLibThreadWork
        {
            // ID Channel
            public byte channel { get; set; }

            // ID Connection
            public int id { get; set; }
        }
    }
}
