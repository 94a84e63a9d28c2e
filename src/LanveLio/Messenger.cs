/*
 * Hands results back to app callbacks from Unity's frame loop. Send and SendError may run on other
 * threads; they enqueue a Message under a lock, and Update, called each frame, dequeues and
 * delivers at most one. Event and error callbacks are wrapped as data callbacks so that one queue
 * serves all kinds. SendError also records the last error until ClearError is called.
 */
using System;
using System.Collections.Generic;
using BrinoRo;

namespace LanveLio
{
	[UnityEngine.AddComponentMenu("")]
	sealed class Messenger : UnityEngine.MonoBehaviour
	{
		Queue<Message> m_Messages = new Queue<Message>();
		
		public Exception error
		{
			get;
			private set;
		}
		
		public bool errorOccurred
		{
			get;
			private set;
		}
	    
	    public void Send<T>(DataCallback<T> method, T data)
	    {
			// A null callback is dropped, so nothing is queued for it.
			if (method != null)
			{
				lock (m_Messages)
				{
		        	m_Messages.Enqueue(new Message<T>(method, data));
				}
			}
		}

	    public void Send(EventCallback method)
	    {
	        Send<object>(EventToDataCallback(method), null);
		}
	
	    public void Send<T>(DataCallback<T> successMethod, ErrorCallback errorMethod, T data, Exception error)
	    {
	        if (error == null)
			{
				Send(successMethod, data);
			}
			else
			{
				SendError(errorMethod, error);
			}
		}
		
	    public void Send(EventCallback successMethod, ErrorCallback errorMethod, Exception error)
	    {
	        Send(EventToDataCallback(successMethod), errorMethod, null, error);
		}

	    public void ClearError()
		{
			error = null;
			errorOccurred = false;
		}

	    public void SendError(ErrorCallback method, Exception error)
	    {
			// The error is recorded and logged even when method is null and nothing ends up
			// queued.
			this.error = error;
			errorOccurred = true;

			// Log the error.
			if (error is ServiceException)
			{
				int code = ((ServiceException)error).statusCode;
				// Codes below 200 log as info and 200 to 299 as warning; anything else, such as
				// 404 or 500, logs as error, as do all other exception types.
				if (code < 200)
				{
					Log.Info(error.ToString());
				}
				else if (code < 300)
				{
					Log.Warning(error.ToString());
				}
				else
				{
					Log.Error(error.ToString());
				}
			}
			else
			{
				Log.Error(error.ToString());
			}

			// Send to the app.
	        Send(ErrorToDataCallback(method), error);
		}
		
		void Update ()
		{
			Message messageToDeliver = null;
			lock (m_Messages)
			{
				if (m_Messages.Count > 0)
				{
					messageToDeliver = m_Messages.Dequeue();
				}
			}
			
			if (messageToDeliver != null)
			{
				// Delivery runs after the lock is released, so a slow callback does not stall
				// threads calling Send.
				messageToDeliver.Deliver();
			}
		}
	    
	    static DataCallback<object> EventToDataCallback(EventCallback method)
	    {
	        DataCallback<object> dataCallback = null;
	        if (method != null)
	        {
	            dataCallback = delegate(object unused)
	            {
	                method();
	            };
	        }
	        return dataCallback;
	    }
	
	    static DataCallback<Exception> ErrorToDataCallback(ErrorCallback method)
	    {
	        DataCallback<Exception> dataCallback = null;
	        if (method != null)
	        {
	            dataCallback = delegate(Exception err)
	            {
	                method(err);
	            };
	        }
	        return dataCallback;
	    }
	}
}
