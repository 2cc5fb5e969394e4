using BeldeZa.API;
using System.Runtime.Serialization;

namespace CredProAgent.Desktop
{
	/// <summary>
	/// The constructor sets user. platform and machine_name come from DesktopBaseRequest at
	/// construction.
	/// </summary>
	[DataContract]
	internal sealed class ResolveUserRequest : DesktopBaseRequest
	{
		private string ps;

		public ResolveUserRequest(string user)
		{
			this.user = user;
		}

		[DataMember]
		public string user
		{
			get
			{
				return this.ps;
			}
			set
			{
				this.ps = value;
			}
		}
	}
	/// <summary>
	/// Every member is optional on the wire. Absent ones read as null or false.
	/// </summary>
	[DataContract]
	public sealed class ResolveUserResponse
	{
		private string pt;

		private bool pu;

		private bool pv;

		[DataMember]
		public string resolved_user
		{
			get
			{
				return this.pt;
			}
			set
			{
				this.pt = value;
			}
		}

		[DataMember]
		public bool mfa_enabled
		{
			get
			{
				return this.pu;
			}
			set
			{
				this.pu = value;
			}
		}

		[DataMember]
		public bool user_disabled
		{
			get
			{
				return this.pv;
			}
			set
			{
				this.pv = value;
			}
		}
	}
	[DataContract]
	internal sealed class SendPushRequest : DesktopBaseRequest
	{
		private string pw;

		public SendPushRequest(string user)
		{
			this.user = user;
		}

		[DataMember]
		public string user
		{
			get
			{
				return this.pw;
			}
			set
			{
				this.pw = value;
			}
		}
	}
	[DataContract]
	public sealed class SendPushResponse
	{
		private string px;

		private bool py;

		private string pz;

		[DataMember]
		public string request_id
		{
			get
			{
				return this.px;
			}
			set
			{
				this.px = value;
			}
		}

		[DataMember]
		public bool mfa_enabled
		{
			get
			{
				return this.py;
			}
			set
			{
				this.py = value;
			}
		}

		[DataMember]
		public string resolved_user
		{
			get
			{
				return this.pz;
			}
			set
			{
				this.pz = value;
			}
		}
	}
	[DataContract]
	internal sealed class ValidateMfaRequest : DekstopBaseRequestV1
	{
		private string qa;

		private string qb;

		/// <summary>
		/// Always true on requests built here, since the property is private and nothing shown sets
		/// it. A deserialized instance gets false when the member is absent, because initializers
		/// are skipped.
		/// </summary>
		private bool qc = true;

		[DataMember]
		public string user
		{
			get
			{
				return this.qa;
			}
			set
			{
				this.qa = value;
			}
		}

		[DataMember]
		public string mfa_code
		{
			get
			{
				return this.qb;
			}
			set
			{
				this.qb = value;
			}
		}

		[DataMember]
		private bool desktop_mfa
		{
			get
			{
				return this.qc;
			}
			set
			{
				this.qc = value;
			}
		}
	}
	/// <summary>
	/// Unlike CheckLoginResponse, nothing here is required, so missing members read as false and 0.
	/// </summary>
	[DataContract]
	public sealed class ValidateMfaResponse
	{
		[DataMember]
		public bool success;

		[DataMember]
		public int offline_code;
	}
}
