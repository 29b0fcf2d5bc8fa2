using System;
using CysaTia;

namespace LibFunctions
{
    /// <summary>
    /// PerfTracer => zeitmessung zwischen Schritten
    /// PerfTracer tracer1 = new PerfTracer("Name");
    /// tracer1.Write("Step1");
    /// tracer1.WriteCount("CountedOperation", nCount);
    /// </summary>
    public class PerfTracer
    {
        /// <summary>
        /// TickCount is in milliseconds and wraps after about 24.9 days; differences stay correct
        /// across one wrap because int subtraction wraps too.
        /// </summary>
        protected int tStart;
        protected int tLast;
        protected string name;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="Name"></param>
        public PerfTracer(string Name)
        {
            name = Name;
            // Both marks start together, so the first step's total and delta are equal.
            tLast = tStart = Environment.TickCount;
                
            Tracer.Performance("PERF " + name + " Start");
        }

        /// <summary>
        /// Schreibt Zeitdifferenzen im Trace mit
        /// </summary>
        /// <param name="sMsg">Schrittinformation</param>
        public void Write(string sMsg)
        {
            // The columns are name, ms since start, ms since last step and message. TickCount is
            // read separately for each column, so the values may differ by a tick.
            Tracer.Performance(string.Format("PERF {0}\t{1}\t{2}\t{3}", name, Environment.TickCount - tStart, Environment.TickCount - tLast, sMsg));
            // Resets the step mark after writing, so the next delta leaves out the time spent
            // tracing.
            tLast = Environment.TickCount;
        }

        /// <summary>
        /// Schreibt Zeidifferenz und Count im Trace mit
        /// </summary>
        /// <param name="sMsg">Schrittinformation</param>
        /// <param name="Count">Wert Anzahl</param>
        public void WriteCount(string sMsg, int Count)
        {
            // Same layout as Write, with an extra Count column placed before the message.
            Tracer.Performance(string.Format("PERF {0}\t{1}\t{2}\tCount:{3}\t{4}", name, Environment.TickCount - tStart, Environment.TickCount - tLast, Count, sMsg));
            tLast = Environment.TickCount;
        }
    }
}
