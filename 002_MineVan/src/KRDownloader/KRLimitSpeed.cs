/*
 * Throttles reads to a byte budget per time window. SetLimit turns a rate in MiB per second and a
 * window in seconds into a per-window budget and a read buffer size. CheckSleep returns the
 * milliseconds to wait before the next read, and ReceiveBytes adds bytes read to the current
 * window. All counters sit behind one lock.
 */
using System;

namespace KRDownloader
{
    public class KRLimitSpeed
    {
        private long _currentDownloadBytes = 0;
        private long _limitDownloadBytes = 0;
        /// <summary>
        /// Zero means no window has started yet, and CheckSleep then opens one.
        /// </summary>
        private long _finishLimitTimeMillis = 0;
        private long _intervalTimeMillis = 100;
        private object _lockObject = new object();
        private int _readBufferSize = 0;
        private int _defaultBufferSize = 0;
        private int _receiveBytesTaskCount = 0;
        private int _maxReceiveBytesTaskCount = 0;
        private double _limitSpeed = 0;

        public KRLimitSpeed()
        {
        }

        public void SetLimit(double limitSpeed)
        {
            SetLimit(limitSpeed, 0.1);
        }

        public void SetDefaultBufferSize(int defaultBufferSize)
        {
            _defaultBufferSize = defaultBufferSize;
            _readBufferSize = defaultBufferSize;
        }
        public void SetReadBufferSize(int bufferSize)
        {
            lock (_lockObject)
            {
                _readBufferSize = bufferSize;
            }
        }

        public int GetReadBufferSize()
        {
            return _readBufferSize;
        }

        public void SetLimit(double limitSpeed, double intervalTime)
        {
            lock (_lockObject)
            {
                _limitSpeed = limitSpeed;
                // The rate is in MiB per second, so 2 over the default 0.1 s gives a budget of
                // 209715 bytes per 100 ms window.
                _limitDownloadBytes = (long)(limitSpeed * intervalTime * 1024 * 1024);
                _intervalTimeMillis = (long)(intervalTime * 1000);
                // A zero limit also zeroes the budget, so CheckSleep and ReceiveBytes return at
                // once. The nested lock in SetReadBufferSize does not block, because C# locks are
                // re-entrant on the same thread.
                if (_limitSpeed == 0)
                {
                    SetReadBufferSize(_defaultBufferSize);
                    return;
                }
                // Low limits get a buffer of budget/1000 bytes (at least 1), e.g. 0.5 MiB over
                // 0.1 s gives 52; otherwise the buffer is the default capped at 16 KiB.
                var predictReadBufferSize = Math.Max(1, (int)(_limitDownloadBytes / 1000));
                if (predictReadBufferSize < 1024)
                {
                    SetReadBufferSize(predictReadBufferSize);
                }
                else
                {
                    // A budget of 1,024,000 bytes or more per window takes this branch.
                    SetReadBufferSize(_defaultBufferSize > 16 * 1024 ? 16 * 1024 : _defaultBufferSize);
                }
            }
        }

        public double GetLimit()
        {
            return _limitSpeed;
        }

        public int CheckSleep()
        {
            if (_limitDownloadBytes <= 0)
            {
                return 0;
            }
            lock (_lockObject)
            {
                var start = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                // No wait is needed while one more buffer still fits the budget and the read count
                // is within its cap, or no cap was set; otherwise the wait is the time left in the
                // window. With a 209715-byte budget and 16384-byte reads, 196608 bytes already
                // read plus 16384 exceeds the budget, so the reader is told to wait.
                int sleepTimeMillis = (_currentDownloadBytes + _readBufferSize < _limitDownloadBytes && (_maxReceiveBytesTaskCount == 0 || _receiveBytesTaskCount <= _maxReceiveBytesTaskCount)) ? 0 : (int)(_finishLimitTimeMillis - start);
                // A wait of 0 or less, or one longer than the interval, is not returned; the code
                // falls through, may start a new window, and returns 0.
                if (sleepTimeMillis > 0 && sleepTimeMillis <= _intervalTimeMillis)
                {
                    return sleepTimeMillis;
                }
                var end = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                // A new window starts when none exists or the last one has ended. It clears both
                // counters and caps reads at the budget divided by the buffer size, which is 12
                // for the example above.
                if (_finishLimitTimeMillis == 0 || end >= _finishLimitTimeMillis)
                {
                    _finishLimitTimeMillis = end + _intervalTimeMillis;
                    _currentDownloadBytes = 0;
                    _receiveBytesTaskCount = 0;
                    if (_readBufferSize > 0)
                    {
                        _maxReceiveBytesTaskCount = (int)(_limitDownloadBytes / _readBufferSize);
                    }
                    else
                    {
                        _maxReceiveBytesTaskCount = 0;
                    }
                }
            }
            return 0;
        }

        public void ReceiveBytes(long receiveByteSize)
        {
            // Each call counts toward both the window's bytes and its read count.
            if (_limitDownloadBytes <= 0)
            {
                return;
            }
            lock (_lockObject)
            {
                _currentDownloadBytes += receiveByteSize;
                _receiveBytesTaskCount++;
            }
        }
    }
}
