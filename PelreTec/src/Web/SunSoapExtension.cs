/*
 * Adds optional gzip handling to SOAP messages by putting a MemoryStream between the SOAP
 * serializer and the network stream. Per-method settings from SunSoapExtensionAttribute reach each
 * instance through GetInitializer and then Initialize into config. On input, BeforeDeserialize
 * copies or decompresses the network data into the buffer and rewinds it for the deserializer. On
 * output, AfterSerialize rewinds the buffer and copies or compresses it onto the network stream.
 */
using System;
using System.IO;
using System.Web.Services.Protocols;

namespace PelreTec.Web
{
	public class SunSoapExtension : SoapExtension
	{
		protected Stream networkStream;
		protected Stream newStream;
		protected SunSoapExtensionConfig config;
		//---------------------------------------------------------
		public SunSoapExtension()
		{}
		//---------------------------------------------------------
		public override Stream ChainStream(Stream stream)
		{
			// The serializer and deserializer work only on newStream; networkStream is touched
			// only by the copy steps.
			networkStream = stream;
			newStream = new MemoryStream();
			return newStream;
		}
		//---------------------------------------------------------
		public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
		{
			// The attribute's settings become the initializer handed to Initialize for calls to
			// that method.
			return ((SunSoapExtensionAttribute)attribute).Config;
		}
		//---------------------------------------------------------
		public override object GetInitializer(Type WebServiceType)
		{
			return config;
		}
		//---------------------------------------------------------
		public override void Initialize(object initializer)
		{
			config = (SunSoapExtensionConfig) initializer;
		}
		//---------------------------------------------------------
		public override void ProcessMessage(SoapMessage message)
		{
			switch(message.Stage)
			{
				case SoapMessageStage.BeforeSerialize:
					BeforeSerialize(message);
					break;
				case SoapMessageStage.AfterSerialize:
					AfterSerialize(message);
					break;
				case SoapMessageStage.BeforeDeserialize:
					BeforeDeserialize(message);
					break;
				case SoapMessageStage.AfterDeserialize:
					AfterDeserialize(message);
					break;
				default:
					throw new Exception("invalid stage");
			}
		}
		//---------------------------------------------------------
		public virtual void BeforeSerialize(SoapMessage message)
		{}
		//---------------------------------------------------------
		public virtual void AfterSerialize(SoapMessage message)
		{
			// Rewinds because serialization leaves the position at the end of the written message.
			newStream.Position = 0L;
			//-----
			if(config.zipOutput)
			{
				// With ZipOutput set, the wire bytes are gzip data, so the receiving side must
				// decompress them.
				SunHelper.GZipCompress(newStream, networkStream);
			}
			else
			{
				SunHelper.StreamCopy(newStream, networkStream);
			}
		}
		//---------------------------------------------------------
		public virtual void BeforeDeserialize(SoapMessage message)
		{
			if(config.unzipInput)
			{
				SunHelper.GZipDeCompress(networkStream, newStream);
			}
			else
			{
				SunHelper.StreamCopy(networkStream, newStream);
			}
			// Rewinds so deserialization reads the filled buffer from its start.
			newStream.Position = 0L;
		}
		//---------------------------------------------------------
		public virtual void AfterDeserialize(SoapMessage message)
		{}
	}
	//---------------------------------------------------------
	[AttributeUsage(AttributeTargets.Method)]
	public class SunSoapExtensionAttribute : SoapExtensionAttribute
	{
		/// <summary>
		/// Default priority of 1 when the attribute does not set one.
		/// </summary>
		private int priority = 1;
		/// <summary>
		/// SunSoapExtensionConfig is a struct accessed through its fields here, so Config hands back
		/// a copy taken when it is read.
		/// </summary>
		private SunSoapExtensionConfig config;
		//---------------------------------------------------------
		public override Type ExtensionType
		{
			get { return typeof(SunSoapExtension); }
		}
		//---------------------------------------------------------
		public override int Priority
		{
			get { return this.priority; }
			set { this.priority = value; }
		}
		//---------------------------------------------------------
		public bool ZipOutput
		{
			// Set as named arguments on the attribute, e.g. ZipOutput=true, and copied into the
			// extension through Config.
			get { return config.zipOutput; }
			set { config.zipOutput = value; }
		}
		//---------------------------------------------------------
		public bool UnzipInput
		{
			get { return config.unzipInput; }
			set { config.unzipInput = value; }
		}
		//---------------------------------------------------------
		public SunSoapExtensionConfig Config
		{
			get { return config; }
		}
	}
}
