using System;

namespace Launchie.Utils
{
    /// <summary>
    /// Called with the result of a check, download or extraction.
    /// </summary>
    /// <param name="result">The result</param>
    public delegate void CraftyDelegate(CraftyResult result);

    /// <summary>
    /// Called once when a job has completed.
    /// </summary>
    public delegate void OnDone();

    /// <summary>
    /// Called when a job fails.
    /// </summary>
    /// <param name="e">The exception</param>
    public delegate void OnError(Exception e);

    /// <summary>
    /// Called when a request times out.
    /// </summary>
    public delegate void OnTimeout();

    /// <summary>
    /// Called while a download or extraction progresses.
    /// </summary>
    /// <param name="progress">The progress, from 0 to 100</param>
    public delegate void OnProgress(double progress);
}
