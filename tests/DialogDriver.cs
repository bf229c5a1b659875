using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrareDor;
using Epic.Core.Authentication.AuthenticationCommon;
using Epic.Core.Authentication.AuthenticationInterfaces;

namespace Security.Tests
{
    /// <summary>
    /// Runs DirectAction as the host does and drives the dialog it opens through its own
    /// controls, on the dialog's thread.
    /// </summary>
    public class DialogDriver
    {
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern int XResetScreenSaver(IntPtr display);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

        /// <summary>
        /// Mono's WindowsFormsSynchronizationContext posts every continuation to the thread that
        /// first used it, where Windows posts to each dialog's own thread. One thread that lives
        /// as long as the tests and pumps messages lets each dialog's awaits resume, as they do
        /// on Windows where every dialog runs in a host process of its own.
        /// </summary>
        static DialogDriver()
        {
            var ready = new ManualResetEventSlim();
            var pump = new Thread(() =>
            {
                var target = new Control();
                target.CreateControl();
                typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, target);
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            pump.SetApartmentState(ApartmentState.STA);
            pump.Start();
            ready.Wait();
        }

        readonly Task<(Dictionary<string, string> response, bool failed, string error)> _action;
        readonly List<User> _earlier = Application.OpenForms.OfType<User>().ToList();

        /// <summary>
        /// Opens the dialog; the display counts as just used, so its idle timer starts afresh.
        /// </summary>
        public DialogDriver(string user, string context, bool editable = false, IAuthenticationNET plugin = null)
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            XResetScreenSaver(display);
            XCloseDisplay(display);
            bool own = plugin == null;
            if (own)
            {
                plugin = new LogonContextWrapper();
                plugin.Initialize(new RecordingHost(), new Dictionary<string, string>(), out _, out _);
            }
            var info = new Dictionary<string, string> { { "UserID", user }, { "UserIDEditable", editable.ToString() }, { "SAMLAudience", "aud" }, { "Context", context } };
            _action = Task.Run(() =>
            {
                var response = plugin.PerformAction(AuthenticationObject.NursingRover, AuthenticationAction.DirectAction, info, out bool failed, out string error);
                if (own)
                    plugin.Destroy();
                return (response, failed, error);
            });
        }

        User _form;

        public User Form => _form ?? (_form = Until(() => Application.OpenForms.OfType<User>().FirstOrDefault(f => !_earlier.Contains(f))));

        /// <summary>
        /// The view the dialog shows once it is of type T.
        /// </summary>
        public T View<T>(int seconds = 20) where T : Control => Until(() => Form.Controls.OfType<T>().FirstOrDefault(), seconds);

        public static T Until<T>(Func<T> probe, int seconds = 20) where T : class
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                var value = probe();
                if (value != null)
                    return value;
                Thread.Sleep(100);
            }
            throw new TimeoutException("The dialog did not show " + typeof(T).Name);
        }

        public static Control Find(Control view, string name) => view.Controls.Find(name, true).Single();

        public static string Text(Control view, string name) => (string)Ready(view).Invoke(new Func<string>(() => Find(view, name).Text));

        public static void Type(Control view, string name, string text) => Ready(view).Invoke(new Action(() => Find(view, name).Text = text));

        public static void Click(Control view, string name) => Ready(view).BeginInvoke(new Action(() => ((Button)Find(view, name)).PerformClick()));

        static Control Ready(Control view) => Until(() => view.FindForm() is Form form && form.IsHandleCreated ? form : null);

        public (Dictionary<string, string> response, bool failed, string error) Result()
        {
            if (!_action.Wait(TimeSpan.FromSeconds(60)))
                throw new TimeoutException("PerformAction did not return");
            return _action.Result;
        }
    }
}
