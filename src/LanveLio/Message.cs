/*
 * Wraps a callback with its argument so the pair can be queued and later invoked through Deliver.
 */
using BrinoRo;

namespace LanveLio
{
	abstract class Message
	{
		public abstract void Deliver ();
	}
	
	class Message<T> : Message
	{
		public Message (DataCallback<T> method, T data)
		{
			m_Method = method;
			m_Data = data;
		}
		public override void Deliver ()
		{
			m_Method(m_Data);
		}
		
		DataCallback<T> m_Method;
		T m_Data;
	}
}
