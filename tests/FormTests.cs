/*
 * Tests the ECLibNoBGT window by setting and clicking its named controls, then checking the grid,
 * the message boxes and the log file. Ui gives each test its own STA thread and form. On that
 * thread, a WinForms timer records the text of each message box and closes it, so modal boxes
 * never block a test. Session pumps the message loop while it waits and reads only the log text
 * appended since the session began. Start and Stopped count runs by the "Message thread finished"
 * lines that appear in the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ECLibSharpExample;
using Xunit;

// Each test drives the form as a user would, on a UI thread of its own.
public class FormTests
{
    /// <summary>
    /// Resolved against the program's base directory, the same folder LogWriter combines with its
    /// file name.
    /// </summary>
    static readonly string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ECLabLog.txt");

    class Session
    {
        public ECLibNoBGT Form;
        // The texts of the message boxes that the timer closed, in order.
        public List<string> Boxes = new List<string>();
        /// <summary>
        /// Holds the log length when the session is created. The session is built before the form,
        /// so the form's "=== LOG ===" line falls after this offset, while lines from earlier tests
        /// fall before it.
        /// </summary>
        long logStart = File.Exists(logPath) ? new FileInfo(logPath).Length : 0;

        /// <summary>
        /// Searches nested controls too. An unknown name throws on [0], and a control of another
        /// type fails the cast.
        /// </summary>
        public T Find<T>(string name) where T : Control { return (T)Form.Controls.Find(name, true)[0]; }
        public void Click(string name) { Find<Button>(name).PerformClick(); }
        public DataGridView Grid { get { return Find<DataGridView>("data_grid"); } }
        public string State { get { return Find<RadioButton>("ack_state_radio").Text; } }

        public string Log()
        {
            // ReadWrite sharing lets the file be opened while the form's writer may still append
            // to it.
            using (var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                stream.Seek(logStart, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// DoEvents every 10 ms lets the form's handlers, its invoked updates and the closer timer
        /// run on this same thread during the wait. done is checked once more after the deadline,
        /// so a condition met at the last moment still counts.
        /// </summary>
        public bool WaitFor(Func<bool> done, double seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return done();
        }

        public void Connect(string address = "127.0.0.1")
        {
            Find<TextBox>("ip_textbox").Text = address;
            Click("connect_btn");
        }

        /// <summary>
        /// For example, "Time,Ewe,Ece" after an OCV connection.
        /// </summary>
        public string Columns { get { return string.Join(",", Grid.Columns.Cast<DataGridViewColumn>().Select(c => c.Name)); } }
        /// <summary>
        /// Each cell value is cast to string, so a non-string value throws.
        /// </summary>
        public List<string> Cells(int column) { return Grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[column].Value).ToList(); }

        /// <summary>
        /// Counts the Starts in this session, for Stopped to compare against.
        /// </summary>
        int runs;

        public void Start()
        {
            Click("ack_start_btn");
            Assert.Equal("Started", State);
            runs++;
        }

        // Waits until the run is stopped and both of its loops have finished.
        public bool Stopped()
        {
            // For example, after a second Start runs is 2, so the wait lasts until two finish
            // lines have appeared since the session began, not just the one left by the first run.
            return WaitFor(() => State == "Stopped" && Log().Split('\n').Count(l => l.Contains("Message thread finished")) == runs);
        }

        public void Acquire(string technique)
        {
            Find<ComboBox>("technique_combo").SelectedItem = technique;
            Start();
            Assert.True(Stopped(), technique + " did not stop by itself");
        }
    }

    static void Ui(Action<Session> body)
    {
        Exception error = null;
        var thread = new Thread(() =>
        {
            var s = new Session();
            // A WinForms timer also ticks inside a message box's modal loop, so the box can be
            // read and closed while the click that opened it is still waiting.
            var closer = new System.Windows.Forms.Timer { Interval = 50 };
            closer.Tick += (o, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                    if (box.GetType().Name == "MessageBoxForm")
                    {
                        // Reads the box's text from a non-public field by reflection. This throws
                        // if the field does not exist.
                        s.Boxes.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.Close();
                    }
            };
            closer.Start();
            try
            {
                s.Form = new ECLibNoBGT();
                s.Form.Show();
                body(s);
            }
            catch (Exception e) { error = e; }
            finally
            {
                // Quitting after a failed body also closes the window. The Disconnect test shows
                // that quitting while connected logs "Disconnected." as well.
                if (!s.Form.IsDisposed)
                    s.Click("quit_btn");
                closer.Dispose();
            }
        });
        // WinForms controls and Clipboard require an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // The exception is thrown again on the test thread so that xUnit reports the failure, with
        // the original kept as the inner exception.
        if (error != null)
            throw new Exception(error.Message, error);
    }

    [Fact]
    public void Window_opens_and_starts_the_log()
    {
        Ui(s =>
        {
            Assert.Equal("No Background Thread", s.Form.Text);
            Assert.Contains("=== LOG ===", s.Log());
        });
    }

    [Fact]
    public void Connect_lists_channels_and_sets_the_grid()
    {
        Ui(s =>
        {
            s.Connect();
            Assert.Equal("Connected", s.Find<RadioButton>("connect_radio").Text);
            var channels = s.Find<ComboBox>("channel_combo");
            Assert.Equal(new[] { "0", "1", "2" }, channels.Items.Cast<string>());
            Assert.Equal(0, channels.SelectedIndex);
            Assert.Equal("Time,Ewe,Ece", s.Columns);
            Assert.Contains("Connected, id = ", s.Log());
            Assert.Empty(s.Boxes);
        });
    }

    [Fact]
    public void Connect_without_address_does_nothing_and_a_wrong_one_is_reported()
    {
        Ui(s =>
        {
            s.Connect("");
            s.Connect("no-such-instrument");
            // The empty address adds no box. Only the unreachable address produces one, within 2
            // seconds.
            Assert.True(s.WaitFor(() => s.Boxes.Count == 1, 2));
            Assert.Equal(new[] { "Couldn't connect to the device at address no-such-instrument: ERR_CONNECTIONFAILED" }, s.Boxes);
            Assert.Equal("Disconnected", s.Find<RadioButton>("connect_radio").Text);
            Assert.True(s.Find<Button>("connect_btn").Enabled);
        });
    }

    [Fact]
    public void Information_Info_and_Current_Values_show_the_device_and_the_channel()
    {
        Ui(s =>
        {
            s.Connect();
            // Boxes fill in click order: index 0 is device information, 1 is channel info for
            // channel 1, and 2 is current values.
            s.Find<ComboBox>("channel_combo").SelectedIndex = 1;
            s.Click("information_btn");
            s.Click("channel_info_btn");
            s.Click("channel_values_btn");
            Assert.Contains("DeviceCode: KBIO_DEV_VMP3", s.Boxes[0]);
            Assert.Contains("Channel: 1", s.Boxes[1]);
            Assert.Contains("FirmwareVersion: 100", s.Boxes[1]);
            Assert.Contains("State: KBIO_STATE_STOP", s.Boxes[2]);
            Assert.Contains("Ewe: 0.25", s.Boxes[2]);
        });
    }

    [Fact]
    public void Disconnect_resets_the_window_and_Quit_closes_it()
    {
        Ui(s =>
        {
            s.Connect();
            s.Click("disconnect_btn");
            Assert.Equal("Disconnected", s.Find<RadioButton>("connect_radio").Text);
            Assert.Empty(s.Find<ComboBox>("channel_combo").Items);
            Assert.True(s.Find<Button>("connect_btn").Enabled);
            Assert.Contains("Disconnected.", s.Log());

            s.Connect();
            s.Click("quit_btn");
            Assert.True(s.Form.IsDisposed);
            // Splitting on '\n' leaves a trailing '\r' where NewLine is "\r\n", so TrimEnd is
            // needed. Two lines are expected: one from Disconnect and one from quitting while
            // connected.
            Assert.Equal(2, s.Log().Split('\n').Count(l => l.TrimEnd().EndsWith("Disconnected.")));
        });
    }

    [Fact]
    public void Choosing_a_technique_sets_the_grid_columns()
    {
        Ui(s =>
        {
            s.Connect();
            var techniques = s.Find<ComboBox>("technique_combo");
            foreach (var technique in new[] { "ChronoAmperometry", "ChronoPotentiometry", "PEIS" })
            {
                techniques.SelectedItem = technique;
                Assert.Equal("Time,Ewe,I,cycle", s.Columns);
            }
            techniques.SelectedItem = "OCV";
            Assert.Equal("Time,Ewe,Ece", s.Columns);

            // Value 1 is KBIO_DEV_VMP4 in DeviceType. The variable is process-wide, so the finally
            // block clears it to keep other tests unaffected.
            Environment.SetEnvironmentVariable("ECLIB_DEVICE_CODE", "1");
            try
            {
                s.Click("disconnect_btn");
                s.Connect();
                Assert.Equal("Time,Ewe", s.Columns);
                s.Acquire("OCV");
                Assert.All(s.Cells(1), ewe => Assert.Equal("0.250000", ewe));
            }
            finally { Environment.SetEnvironmentVariable("ECLIB_DEVICE_CODE", null); }
        });
    }

    [Fact]
    public void OCV_acquires_at_the_rest_potential_until_its_rest_time_and_logs_the_channel_messages()
    {
        Ui(s =>
        {
            s.Connect();
            s.Start();
            Assert.True(s.WaitFor(() => s.Grid.Rows.Count > 0));
            Assert.Equal("Started", s.State);
            Assert.True(s.Stopped());
            // 300 points ending at 2.99 s means a 0.01 s spacing from 0.00 s.
            Assert.Equal(300, s.Grid.Rows.Count);
            Assert.Equal("300", s.Find<Label>("points_count_label").Text);
            Assert.All(s.Cells(1), ewe => Assert.Equal("0.250000", ewe));
            Assert.Equal("2.990000", s.Cells(0).Last());
            Assert.Contains("OCV started on channel 0" + Environment.NewLine, s.Log());
            Assert.Empty(s.Boxes);
            // Both loops end without a fault.
            foreach (var field in new[] { "taskDataProcess", "taskMsgProcess" })
            {
                // Reads the form's private task fields by reflection. A missing field makes
                // GetValue throw.
                var task = (Task)typeof(ECLibNoBGT).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s.Form);
                Assert.True(s.WaitFor(() => task.IsCompleted));
                Assert.Equal(TaskStatus.RanToCompletion, task.Status);
            }
        });
    }

    /// <summary>
    /// Collapses runs of equal adjacent values, so ["a","a","b","b","a"] becomes ["a","b","a"].
    /// </summary>
    static List<string> Steps(List<string> cells)
    {
        return cells.Where((c, i) => i == 0 || c != cells[i - 1]).ToList();
    }

    [Fact]
    public void Chrono_techniques_follow_their_steps_and_PEIS_holds_its_voltage()
    {
        Ui(s =>
        {
            s.Connect();
            s.Acquire("ChronoAmperometry");
            Assert.Equal(new[] { "1.500000", "-1.000000", "2.000000" }, Steps(s.Cells(1)));
            Assert.Equal(new[] { "0.001250", "-0.001250", "0.001750" }, Steps(s.Cells(2)));
            Assert.Equal(40, s.Grid.Rows.Count);

            s.Acquire("ChronoPotentiometry");
            Assert.Equal(new[] { "0.002000", "-0.001000", "0.004000" }, Steps(s.Cells(2)));
            Assert.Equal(new[] { "2.250000", "-0.750000", "4.250000" }, Steps(s.Cells(1)));

            s.Acquire("PEIS");
            // The voltage stays at 1.000000 for all 10 rows, and time ends at 0.9 s, which gives a
            // 0.1 s spacing.
            Assert.Equal(new[] { "1.000000" }, Steps(s.Cells(1)));
            Assert.Equal(10, s.Grid.Rows.Count);
            Assert.Equal("0.900000", s.Cells(0).Last());
            Assert.Empty(s.Boxes);
        });
    }

    [Fact]
    public void Stop_ends_a_run_and_a_second_Start_acquires_again()
    {
        Ui(s =>
        {
            s.Connect();
            s.Start();
            Assert.True(s.WaitFor(() => s.Grid.Rows.Count > 10));
            s.Click("ack_stop_btn");
            Assert.True(s.Stopped());
            int rows = s.Grid.Rows.Count;
            // The condition never holds, so this only pumps the loop for 0.5 s. Any row arriving
            // after Stop would change the count.
            s.WaitFor(() => false, 0.5);
            Assert.Equal(rows, s.Grid.Rows.Count);
            Assert.Contains("Task closed successfully", s.Log());
            Assert.DoesNotContain("Task couldn't be completed", s.Log());

            s.Start();
            Assert.True(s.WaitFor(() => s.Grid.Rows.Count > 10));
            Assert.Equal("Started", s.State);
            s.Click("ack_stop_btn");
            Assert.Contains("OCV stopped on channel 0", s.Log());
        });
    }

    [Fact]
    public void Copy_puts_the_rows_on_the_clipboard()
    {
        Ui(s =>
        {
            s.Connect();
            s.Acquire("PEIS");
            s.Click("copy_btn");
            var text = Clipboard.GetText();
            Assert.Contains("0.900000", text);
            // Each of the 10 PEIS rows carries Ewe 1.000000, so 10 copied lines contain it.
            Assert.Equal(10, text.Split('\n').Count(l => l.Contains("1.000000")));
        });
    }

    [Fact]
    public void Start_while_disconnected_reports_and_starts_nothing()
    {
        Ui(s =>
        {
            s.Click("ack_start_btn");
            // With no connection, both boxes are expected in exactly this order.
            Assert.Equal(new[] { "Error setting a parameter: ERR_NOERROR", "Error loading technique: ERR_INVALIDPARAMETERS" }, s.Boxes);
            Assert.Equal("Stopped", s.State);
            Assert.True(s.Find<Button>("ack_start_btn").Enabled);
        });
    }
}
