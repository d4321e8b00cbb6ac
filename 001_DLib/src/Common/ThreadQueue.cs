/*
 * Runs queued delegates on new threads, keeping at most a set number running at once, and blocks
 * until all of them finish. Callers enqueue plain or parameterized delegates, then call
 * RunThreads. RunThreads fills the slots first, then polls every 10 ms to put the next queued
 * delegate into any slot whose thread has stopped, plain delegates before parameterized ones, and
 * finally joins whatever is still running.
 */
namespace DLib.Common {
	using System;
	using System.Threading;
	using System.Collections.Generic;

	public class ThreadQueue {
		private int m_numThreads;
		private List<Thread> m_runningThreads;
		private Queue<ThreadStart> m_queuedThreads;
		private Queue<ParameterizedThreadStart> m_queuedParmThreads;
		private Queue<object> m_queuedParameters;

		public ThreadQueue() {
			// The default cap is twice the processor count, for example 8 on a 4-core machine.
			m_numThreads = Environment.ProcessorCount * 2;
			m_queuedThreads = new Queue<ThreadStart>();
			m_queuedParmThreads = new Queue<ParameterizedThreadStart>();
			m_queuedParameters = new Queue<object>();
            m_runningThreads = new List<Thread>();
		}

		public void Enqueue(ThreadStart thread) {
			m_queuedThreads.Enqueue(thread);
		}

		public void EnqueueParam(ParameterizedThreadStart thread, object param) {
			// Delegates and their arguments sit in two parallel queues, so this pair is enqueued
			// together and each delegate later gets the argument queued with it.
			lock(this) {
				m_queuedParmThreads.Enqueue(thread);
				m_queuedParameters.Enqueue(param);
			}
		}

		public void RunThreads() {
			m_runningThreads.Clear();
			// Fills up to NumThreads slots first; NumThreads zero or less counts as one slot.
			while(m_runningThreads.Count < Math.Max(m_numThreads, 1)) {
				if (m_queuedThreads.Count > 0) {
					Thread t = new Thread(m_queuedThreads.Dequeue());
					t.Start();
					m_runningThreads.Add(t);
				} else if (m_queuedParmThreads.Count > 0) {
					Thread t;
					lock(this) {
						t = new Thread(m_queuedParmThreads.Dequeue());
						t.Start(m_queuedParameters.Dequeue());
					}
					m_runningThreads.Add(t);
				} else {
					break;
				}				
			}		

			// Each stopped thread's slot is reused in place, and the sleep keeps this loop from
			// spinning while every slot is busy.
			while (m_queuedThreads.Count > 0) {
				for(int i = 0; i < m_runningThreads.Count; i++) {
					if (m_runningThreads[i].ThreadState == ThreadState.Stopped) {
						Thread t = new Thread(m_queuedThreads.Dequeue()); 
						t.Start();
						m_runningThreads[i] = t;
					}
					if (m_queuedThreads.Count == 0) {
						break;
					}
				}
				Thread.Sleep(10);
			}
			
			while(m_queuedParmThreads.Count > 0) {
				for(int i=0;i<m_runningThreads.Count;i++) {
					if (m_runningThreads[i].ThreadState == ThreadState.Stopped) {
						lock(this) {
							Thread t = new Thread(m_queuedParmThreads.Dequeue());
							t.Start(m_queuedParameters.Dequeue());
							m_runningThreads[i] = t;
						}
					}
					if (m_queuedParmThreads.Count == 0) {
						break;
					}
				}
				Thread.Sleep(10);
			}
			Thread.Sleep(10);
			// Already stopped threads are skipped, and Join blocks until each remaining thread
			// ends.
			for(int i=0;i<m_runningThreads.Count;i++) {
				if (m_runningThreads[i].ThreadState != ThreadState.Stopped) {
					m_runningThreads[i].Join();
				}
			}
		}

		/// <summary>
		/// Only the first fill loop in RunThreads reads this value, so it sets the number of slots.
		/// </summary>
		public int NumThreads {
			get { return m_numThreads; } 
			set { m_numThreads = value; }
		}
	}
}
