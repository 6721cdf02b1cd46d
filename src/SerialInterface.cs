/*
 * Finds the device's serial port, cuts the incoming characters into lines ending in a carriage
 * return, and parses each line into SerialDatum values or SerialException errors, which are
 * published as separate streams. Writes and queries are queued onto one event-loop thread, so
 * commands go out one at a time with a short pause after each. If no port matches, the constructor
 * ends the process. Dispose closes the port and stops the write thread.
 */
using System;
using System.Threading;
using ReactiveUI;
using System.IO.Ports;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Text;
using System.Timers;
using System.Windows;
using System.Collections.Generic;

namespace ValveControl
{
    public class SerialInterface : IDisposable
    {
        private readonly SerialPort _serialPort;
        public IObservable<string> RawSerialData { get; }
        public IObservable<SerialDatum> SerialData { get; }
        public IObservable<SerialException> SerialErrors { get; }

        /// <summary>
        /// This single background thread runs every port write in the order it was scheduled.
        /// </summary>
        private readonly EventLoopScheduler _writeThread = new EventLoopScheduler();
        private readonly IScheduler _writeLoop;
        /// <summary>
        /// The number of milliseconds each write holds the write thread after sending, which spaces
        /// consecutive commands apart.
        /// </summary>
        private const int PollDelay = 10;

        public SerialInterface(string name)
        {
            _serialPort = GetSerialPortByName(name);
            // SerialPortNotFound exits the process, so the code below can rely on a port.
            if (_serialPort == null)
            {
                SerialPortNotFound();
            }

            // A write that times out or fails because the device is gone is dropped, where it would
            // end the process from the write thread.
            _writeLoop = _writeThread.Catch<Exception>(e => e is System.IO.IOException || e is InvalidOperationException || e is TimeoutException);
            // Each DataReceived event reads the buffered text and emits it one character at a
            // time. Scan appends to one list and starts a fresh, empty list after '\r'. Buffer(2,
            // 1) pairs each list with the next one, and an empty next list marks the earlier one
            // as a complete line, '\r' included. Publish and RefCount let all subscribers share
            // one handler on the port.
            RawSerialData = Observable.FromEventPattern<SerialDataReceivedEventHandler, SerialDataReceivedEventArgs>(
                    handler => _serialPort.DataReceived += handler,
                    handler => _serialPort.DataReceived -= handler)
                .SelectMany(_ =>
                    _serialPort.ReadExisting().ToObservable())
                .Scan(new List<char>(), (list, letter) =>
                {
                    list.Add(letter);
                    if (letter == '\r')
                        list = new List<char>();
                    return list;
                })
                .Buffer(2, 1)
                .Where(bufferedList => bufferedList[1].Count == 0)
                .Select(bufferedList => new string(bufferedList[0].ToArray()))
                .Publish()
                .RefCount();
            // Each line is parsed once, and the shared result is split into data and errors. A line
            // that is no reply at all, such as noise as the port opens, is dropped, so it cannot end
            // the shared stream.
            var combinedData = RawSerialData.Select<string, (SerialDatum, SerialException)>(line =>
            {
                try
                {
                    return (SerialDatum.ToSerialDatum(line), null);
                }
                catch (SerialException errorException)
                {
                    return (null, errorException);
                }
                catch (Exception e) when (e is ArgumentOutOfRangeException || e is FormatException || e is OverflowException)
                {
                    // Both streams below filter out this (null, null) result.
                    return (null, null);
                }
            }).Publish().RefCount();

            SerialData = combinedData.Where(x => x.Item1 != null).Select(x => x.Item1);
            SerialErrors = combinedData.Where(x=>x.Item2 != null).Select(x=> x.Item2);
        }

        /// <summary>
        /// Tries each port name in turn: opens the port at 115200 baud, sends the identity query
        /// &gt;1 A0#, and returns the first port whose reply is &lt;1 A0#"name" (ReadLine strips
        /// the '\r'). Ports that fail to open, refuse access or stay silent for 250 ms are disposed
        /// and skipped, and null is returned if no port matches.
        /// </summary>
        private static SerialPort GetSerialPortByName(string name)
        {
            SerialPort result = null;
            foreach (var port in SerialPort.GetPortNames())
            {
                try
                {
                    result = new SerialPort
                    {
                        PortName = port, BaudRate = 115200, Encoding = Encoding.ASCII, NewLine = "\r",
                        ReadTimeout = 250, WriteTimeout = 250
                    };
                    result.Open();
                    result.WriteLine(">1 A0#");
                    if (result.ReadLine() == $"<1 A0#\"{name}\"") return result;
                    // A port that answers with another name is closed, and the search goes on.
                    result.Dispose();
                }
                catch(Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException || e is InvalidOperationException || e is TimeoutException)
                {
                    result?.Dispose();
                }
            }

            return null;
        }

        private static void SerialPortNotFound()
        {
            MessageBox.Show("The device cannot be found. Please plug in the device and relaunch the application.", "Device Not Found", MessageBoxButton.OK, MessageBoxImage.Hand);
            // Ending the process here means a SerialInterface is never returned without a port.
            Environment.Exit(0);
        }

        /// <summary>
        /// Queues the write on the write thread and returns at once; the name B2 with the value 3
        /// sends "&gt;1 B2=3" followed by '\r'.
        /// </summary>
        public void WriteProperty(string name, int value)
        {
            Scheduler.Schedule(_writeLoop, () =>
            {
                _serialPort.WriteLine($">1 {name}={value}");
                Thread.Sleep(PollDelay);
            });
        }

        public void WriteProperty(string name, double value)
        {
            Scheduler.Schedule(_writeLoop, () =>
            {
                // Halves round away from zero, so 2.5 sends 3 and -2.5 sends -3.
                var roundedValue = Math.Round(value, MidpointRounding.AwayFromZero);
                _serialPort.WriteLine($">1 {name}={roundedValue}");
                Thread.Sleep(PollDelay);
            });
        }

        public void WriteProperty(string name, string value)
        {
            Scheduler.Schedule(_writeLoop, () =>
            {
                // String values use '/' and quotes in place of '='; the name A0 with the value x
                // sends >1 A0/"x".
                _serialPort.WriteLine(">1 " + name + "/\"" + value + "\"");
                Thread.Sleep(PollDelay);
            });
        }

        public void QueryProperty(string name)
        {
            Scheduler.Schedule(_writeLoop, () =>
            {
                // The reply arrives later through the SerialData stream, not as a return value.
                _serialPort.WriteLine(">1 " + name + "?");
                Thread.Sleep(PollDelay);
            });
        }

        public void Dispose()
        {
            // Closes the port, then ends the write thread, which abandons any writes still queued.
            _serialPort?.Dispose();
            _writeThread?.Dispose();
        }
    }
}
