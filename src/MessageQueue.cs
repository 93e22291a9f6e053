using System;
using System.Collections.Generic;
using System.Threading;

namespace SWModules
{
    public sealed class MessageQueue
    {
        /// <summary>
        /// Created eagerly, so every caller shares one queue from the start.
        /// </summary>
        private static readonly MessageQueue instance = new MessageQueue();
        private readonly Queue<QRecord> records = new Queue<QRecord>();

        private MessageQueue()
        {
        }

        public static MessageQueue Instance
        {
            get { return instance; }
        }

        // Keeps a copy: the devices refill one record for every message.
        public void Enqueue(QRecord qRecord)
        {
            QRecord copy = new QRecord(qRecord.processMessage) { timeStamp = qRecord.timeStamp, state = qRecord.state, type = qRecord.type };
            // Copies as many bytes as the copy holds, so the source array must be at least that
            // long.
            Array.Copy(qRecord.byteArray, copy.byteArray, copy.byteArray.Length);
            lock (records)
            {
                records.Enqueue(copy);
                // Wakes one thread blocked in Dequeue.
                Monitor.Pulse(records);
            }
        }

        // The oldest record, or null when none arrives within timeout ms.
        public QRecord Dequeue(int timeout)
        {
            lock (records)
            {
                // Only waits when empty. The wait gives up the lock and can end by timeout with
                // nothing queued, so the count is checked again below.
                if (records.Count == 0)
                    Monitor.Wait(records, timeout);
                return records.Count > 0 ? records.Dequeue() : null;
            }
        }
    }
}
