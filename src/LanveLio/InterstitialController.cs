using UnityEngine;
using BrinoRo;

namespace LanveLio
{
	/// <summary>
	/// Shows one creative centred on the screen: the frame, the body inside it and the close
	/// image at the frame's top right. A tap on the close image hides it as Closed, a tap on the
	/// body as Clicked.
	/// </summary>
	[AddComponentMenu("")]
	sealed class InterstitialController : MonoBehaviour
	{
		public bool interstitialVisible { get; private set; }
		public DataCallback<InterstitialEventType> onHideInterstitial { get; set; }

		private Texture2D m_Frame;
		private Texture2D m_Body;
		private Texture2D m_Close;
		private float m_Scale;

		public void Initialize()
		{
			interstitialVisible = false;
		}

		/// <summary>
		/// Loads the images into textures at once, so the creative may be disposed afterwards.
		/// </summary>
		public void ShowInterstitial(CreativeData creative)
		{
			m_Frame = LoadTexture(creative.frame);
			m_Body = LoadTexture(creative.body);
			m_Close = LoadTexture(creative.close);
			m_Scale = creative.scale;
			interstitialVisible = true;
		}

		void OnGUI()
		{
			if (!interstitialVisible)
			{
				return;
			}

			Rect frame = GetCentredRect(m_Frame);
			Rect close = new Rect(frame.x + frame.width - GetSize(m_Close.width), frame.y, GetSize(m_Close.width), GetSize(m_Close.height));
			GUI.DrawTexture(frame, m_Frame);
			// The close image lies over the body, so it takes the tap first.
			if (GUI.Button(close, m_Close))
			{
				HideInterstitial(InterstitialEventType.Closed);
			}
			else if (GUI.Button(GetCentredRect(m_Body), m_Body))
			{
				HideInterstitial(InterstitialEventType.Clicked);
			}
		}

		private void HideInterstitial(InterstitialEventType eventType)
		{
			interstitialVisible = false;
			DestroyImmediate(m_Frame);
			DestroyImmediate(m_Body);
			DestroyImmediate(m_Close);
			m_Frame = m_Body = m_Close = null;
			if (onHideInterstitial != null)
			{
				onHideInterstitial(eventType);
			}
		}

		private Rect GetCentredRect(Texture2D texture)
		{
			float width = GetSize(texture.width);
			float height = GetSize(texture.height);
			return new Rect((Screen.width - width) / 2, (Screen.height - height) / 2, width, height);
		}

		/// <summary>
		/// Images are made at the creative's scale; a retina display shows them at twice the
		/// pixels of another.
		/// </summary>
		private float GetSize(int pixels)
		{
			return pixels * (Util.retinaDisplay ? 2f : 1f) / m_Scale;
		}

		private static Texture2D LoadTexture(ImageData image)
		{
			var texture = new Texture2D(2, 2);
			texture.LoadImage(image.data);
			return texture;
		}
	}
}
