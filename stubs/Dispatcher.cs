// Stand-in for WPF's System.Windows.Threading.Dispatcher (WindowsBase): under Mono its Invoke
// throws NotImplementedException. Compiled into Cydarel when not building on Windows. Invoke runs
// the delegate on the thread that created the dispatcher, through a WinForms control made on that
// thread (Control.Invoke works under Mono's Application.Run).
using System.Threading;
using System.Windows.Forms;

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        [ThreadStatic]
        private static Dispatcher current;

        private readonly Thread thread;
        private readonly Control control;

        private Dispatcher()
        {
            thread = Thread.CurrentThread;
            control = new Control();
            control.CreateControl();
        }

        /// <summary>The dispatcher of the calling thread, made on first use.</summary>
        public static Dispatcher CurrentDispatcher
        {
            get
            {
                if (current == null)
                    current = new Dispatcher();
                return current;
            }
        }

        /// <summary>Runs method with args on the dispatcher's thread and waits for it.</summary>
        public object Invoke(Delegate method, params object[] args)
        {
            if (Thread.CurrentThread == thread)
                return method.DynamicInvoke(args);
            return control.Invoke(method, args);
        }
    }
}
