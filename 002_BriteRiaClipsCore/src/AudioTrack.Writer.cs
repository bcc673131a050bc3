namespace BriteRia.Clips.Core;

public sealed partial class AudioTrack
{
	const double QuietS = 0.2;           // no capture callback this long: silence is written instead

	/// Hands the queued sound to ffmpeg once it opened the pipe, padding silence while the
	/// capture is quiet (a loopback delivers nothing while nothing plays), until Stop.
	void Writer()
	{
		var pipe = _pipe!;
		// ffmpeg opens the pipe when it reaches this input, a little after Start
		try { pipe.WaitForConnection(); }
		catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { return; }
		try
		{
			while (_running)
			{
				List<byte[]> batch;
				lock (_gate)
				{
					// Padded only up to QuietS behind the clock, so sound arriving late still fits
					// after the silence instead of being cut as early.
					long gap = (long)((Clock - QuietS) * Rate) - _sent;
					if (Clock - _lastCb > QuietS && gap > 0)
					{
						Enqueue(new byte[gap * _blockAlign]);
						_sent += gap;
						Padded += gap;
					}
					batch = _queue;
					_queue = [];
				}
				long bytes = 0;
				foreach (var chunk in batch) { pipe.Write(chunk); bytes += chunk.Length; }
				// Lowered once written, so sound ffmpeg doesn't take still counts as backlog.
				lock (_gate) _queued -= bytes;
				if (batch.Count == 0) Thread.Sleep(10);
			}
		}
		// ffmpeg gone or the pipe disposed by Dispose: nothing left to write to.
		catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
	}

	/// Stops the capture; the writer ends on its next pass.
	public void Stop()
	{
		// Under the gate, so OnData queues nothing after this.
		lock (_gate) _running = false;
		_cap.StopRecording();
	}
}
