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
		private string _user;

		public ResolveUserRequest(string user)
		{
			this.user = user;
		}

		[DataMember]
		public string user
		{
			get
			{
				return this._user;
			}
			set
			{
				this._user = value;
			}
		}
	}
	/// <summary>
	/// Every member is optional on the wire. Absent ones read as null or false.
	/// </summary>
	[DataContract]
	public sealed class ResolveUserResponse
	{
		private string _resolved_user;

		private bool _mfa_enabled;

		private bool _user_disabled;

		[DataMember]
		public string resolved_user
		{
			get
			{
				return this._resolved_user;
			}
			set
			{
				this._resolved_user = value;
			}
		}

		[DataMember]
		public bool mfa_enabled
		{
			get
			{
				return this._mfa_enabled;
			}
			set
			{
				this._mfa_enabled = value;
			}
		}

		[DataMember]
		public bool user_disabled
		{
			get
			{
				return this._user_disabled;
			}
			set
			{
				this._user_disabled = value;
			}
		}
	}
	[DataContract]
	internal sealed class SendPushRequest : DesktopBaseRequest
	{
		private string _user;

		public SendPushRequest(string user)
		{
			this.user = user;
		}

		[DataMember]
		public string user
		{
			get
			{
				return this._user;
			}
			set
			{
				this._user = value;
			}
		}
	}
	[DataContract]
	public sealed class SendPushResponse
	{
		private string _request_id;

		private bool _mfa_enabled;

		private string _resolved_user;

		[DataMember]
		public string request_id
		{
			get
			{
				return this._request_id;
			}
			set
			{
				this._request_id = value;
			}
		}

		[DataMember]
		public bool mfa_enabled
		{
			get
			{
				return this._mfa_enabled;
			}
			set
			{
				this._mfa_enabled = value;
			}
		}

		[DataMember]
		public string resolved_user
		{
			get
			{
				return this._resolved_user;
			}
			set
			{
				this._resolved_user = value;
			}
		}
	}
	[DataContract]
	internal sealed class ValidateMfaRequest : DesktopBaseRequestV1
	{
		private string _user;

		private string _mfa_code;

		/// <summary>
		/// Always true on requests built here, since the property is private and nothing shown sets
		/// it. A deserialized instance gets false when the member is absent, because initializers
		/// are skipped.
		/// </summary>
		private bool _desktop_mfa = true;

		[DataMember]
		public string user
		{
			get
			{
				return this._user;
			}
			set
			{
				this._user = value;
			}
		}

		[DataMember]
		public string mfa_code
		{
			get
			{
				return this._mfa_code;
			}
			set
			{
				this._mfa_code = value;
			}
		}

		[DataMember]
		private bool desktop_mfa
		{
			get
			{
				return this._desktop_mfa;
			}
			set
			{
				this._desktop_mfa = value;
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
