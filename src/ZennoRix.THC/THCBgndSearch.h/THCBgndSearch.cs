/*
 * Runs a static background loop that keeps searching for one device descriptor and publishes the
 * latest result. Callers set the descriptor with set_dev_to_search, call start, poll found at any
 * time, and call stop to end the loop. One lock object guards every shared field, and the search
 * itself runs outside that lock.
 */
using System;
using System.Threading;
using ZennoRix.Devices;

namespace ZennoRix.THC
{
	public class THCBgndSearch
	{
		private static object m_obj_bgnd = null;
		private static DevDescr m_dev_to_search = null;
		private static IPDevDescr m_found_device = null;
		private static bool m_stop_requested = false;
		private static THCLogger m_logger;

		private static void ThreadBodyAction()
		{
			while (!m_stop_requested)
			{
				IPDevDescr device_found = null;
				DevDescr dev_to_search;
				lock (m_obj_bgnd)
				{
					dev_to_search = m_dev_to_search;
				}
				// dev_to_search may be null if set_dev_to_search has not been called yet.
				device_found = THCControl.SearchDevice(dev_to_search, m_logger);
				lock (m_obj_bgnd)
				{
					// Each pass replaces the previous result, so found reflects only the most
					// recent search.
					m_found_device = device_found;
				}
				// Waits five seconds between passes, so after stop the loop can still finish one
				// search and one sleep before it exits.
				Thread.Sleep(5000);
			}
		}

		static THCBgndSearch()
		{
			m_obj_bgnd = new Object();
			m_dev_to_search = null;
			m_found_device = null;
			m_stop_requested = false;
			m_logger = null;
		}

		public static void set_dev_to_search(DevDescr a_dev_to_search)
		{
			lock (m_obj_bgnd)
			{
				m_dev_to_search = a_dev_to_search;
			}
		}

		public static void start()
		{
			ThreadStart threadAction = new ThreadStart(ThreadBodyAction);
			threadAction.BeginInvoke(null, null);
		}

		public static void stop()
		{
			lock (m_obj_bgnd)
			{
				m_stop_requested = true;
			}
		}

		public static IPDevDescr found()
		{
			IPDevDescr ret_value;
			lock (m_obj_bgnd)
			{
				ret_value = m_found_device;
			}
			return ret_value;
		}
	}
}
