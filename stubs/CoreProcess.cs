// Stand-in for the ACE master, which hosts core processes (Ixdalin.Ace.CoreProcess.Framework and
// .Native): it initializes the process, calls it on idle every few seconds, and terminates it once
// on Ctrl+C or SIGTERM.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Ace.CoreProcess.Framework;

namespace Ixdalin.Ace.CoreProcess.Framework
{
    /// <summary>
    /// A process hosted by the ACE master.
    /// </summary>
    public interface ICoreProcess
    {
        /// <summary>Activation key.</summary>
        string ActivationKey { get; }

        /// <summary>Process name.</summary>
        string Name { get; }

        /// <summary>Process description.</summary>
        string Description { get; }

        /// <summary>Process revision.</summary>
        string Revision { get; }

        /// <summary>Called once when the process starts.</summary>
        void OnInitialize();

        /// <summary>Called every few seconds while the process runs.</summary>
        void OnIdle();

        /// <summary>Called once when the master ends the process.</summary>
        void OnTerminate();
    }
}

namespace Ixdalin.Ace.CoreProcess.Native
{
    /// <summary>
    /// Hosts one core process until Ctrl+C or SIGTERM ends it.
    /// </summary>
    public class CoreProcessAdapter : IDisposable
    {
        private static readonly TimeSpan IdlePeriod = TimeSpan.FromSeconds(5);

        private readonly TaskCompletionSource<bool> _completion = new TaskCompletionSource<bool>();
        private ICoreProcess _process;
        private Timer _idleTimer;
        private PosixSignalRegistration[] _signals = new PosixSignalRegistration[0];
        private int _terminated;

        /// <summary>
        /// Completes once the process has been terminated.
        /// </summary>
        public Task Completion => _completion.Task;

        /// <summary>
        /// Sets the process to host.
        /// </summary>
        public void Initialize(ICoreProcess process)
        {
            _process = process;
        }

        /// <summary>
        /// Initializes the process and starts the idle calls; false when nothing was initialized
        /// or the process failed to initialize.
        /// </summary>
        public bool Start(string[] args)
        {
            if (_process == null)
            {
                return false;
            }

            try
            {
                _process.OnInitialize();
            }
            catch (Exception)
            {
                return false;
            }

            _idleTimer = new Timer(_ => _process.OnIdle(), null, IdlePeriod, IdlePeriod);
            _signals = new[]
            {
                PosixSignalRegistration.Create(PosixSignal.SIGINT, Terminate),
                PosixSignalRegistration.Create(PosixSignal.SIGTERM, Terminate)
            };
            return true;
        }

        /// <summary>
        /// Stops the idle calls and the signal handling.
        /// </summary>
        public void Dispose()
        {
            _idleTimer?.Dispose();
            foreach (var signal in _signals)
            {
                signal.Dispose();
            }
        }

        private void Terminate(PosixSignalContext context)
        {
            context.Cancel = true;
            if (Interlocked.Exchange(ref _terminated, 1) == 0)
            {
                _idleTimer.Dispose();
                _process.OnTerminate();
                _completion.TrySetResult(true);
            }
        }
    }
}
