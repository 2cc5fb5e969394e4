using BeldeZa.API;
using System.Runtime.Serialization;

namespace CredProAgent.Desktop.PipeRequests
{
	/// <summary>
	/// One envelope for several optional sub-requests. Unset members are still emitted, as null.
	/// </summary>
	[DataContract]
	public sealed class ApiRequest
	{
		/// <summary>
		/// The default of 8000 applies only to objects built in code. DataContract deserialization
		/// skips field initializers, so a message without receive_timeout yields 0.
		/// </summary>
		private int op = 8000;

		private ResolveUser oq;

		private SendPush os;

		private ElevationRulesFilter ot;

		private EncryptedDataRequest ou;

		[DataMember(Name = "receive_timeout")]
		public int ReceiveTimeout
		{
			get
			{
				return this.op;
			}
			set
			{
				this.op = value;
			}
		}

		[DataMember]
		public ResolveUser resolve_user
		{
			get
			{
				return this.oq;
			}
			set
			{
				this.oq = value;
			}
		}

		[DataMember]
		public SendPush send_push
		{
			get
			{
				return this.os;
			}
			set
			{
				this.os = value;
			}
		}

		[DataMember]
		public ElevationRulesFilter elevation_rules
		{
			get
			{
				return this.ot;
			}
			set
			{
				this.ot = value;
			}
		}

		[DataMember]
		public EncryptedDataRequest crypt_data_request
		{
			get
			{
				return this.ou;
			}
			set
			{
				this.ou = value;
			}
		}
	}
	/// <summary>
	/// Only populated members are written, so readers must check each one for null. Usually one
	/// response member is set, or error_response.
	/// </summary>
	[DataContract]
	public sealed class ApiResponse
	{
		private ResolveUserResponse ov;

		private SendPushResponse ow;

		private ErrorInfo ox;

		private ElevationRulesResponse oy;

		private EncryptedDataResponse oz;

		[DataMember(EmitDefaultValue = false)]
		public ResolveUserResponse resolve_user_response
		{
			get
			{
				return this.ov;
			}
			set
			{
				this.ov = value;
			}
		}

		[DataMember(EmitDefaultValue = false)]
		public SendPushResponse send_push_response
		{
			get
			{
				return this.ow;
			}
			set
			{
				this.ow = value;
			}
		}

		[DataMember(EmitDefaultValue = false)]
		public ErrorInfo error_response
		{
			get
			{
				return this.ox;
			}
			set
			{
				this.ox = value;
			}
		}

		[DataMember(EmitDefaultValue = false)]
		public ElevationRulesResponse elevation_rules_response
		{
			get
			{
				return this.oy;
			}
			set
			{
				this.oy = value;
			}
		}

		[DataMember(EmitDefaultValue = false)]
		public EncryptedDataResponse encrypted_data_response
		{
			get
			{
				return this.oz;
			}
			set
			{
				this.oz = value;
			}
		}
	}
	[DataContract]
	public sealed class CheckLogin
	{
		private string pa;

		[DataMember]
		public string request_id
		{
			get
			{
				return this.pa;
			}
			set
			{
				this.pa = value;
			}
		}
	}
	/// <summary>
	/// Public fields, serialized under their own names.
	/// </summary>
	[DataContract]
	public sealed class ElevatedValidateMfa
	{
		[DataMember]
		public string user;

		[DataMember]
		public string password;

		[DataMember]
		public string mfa_code;
	}
	[DataContract]
	public sealed partial class ElevationRulesFilter
	{
		private string pb;

		private string pc;

		private ElevationRulesFilter.RulesRequestType pd;

		[DataMember]
		public string full_username
		{
			get
			{
				return this.pb;
			}
			set
			{
				this.pb = value;
			}
		}

		[DataMember]
		public string file_path
		{
			get
			{
				return this.pc;
			}
			set
			{
				this.pc = value;
			}
		}

		[DataMember]
		public ElevationRulesFilter.RulesRequestType rules_type
		{
			get
			{
				return this.pd;
			}
			set
			{
				this.pd = value;
			}
		}
	}
	/// <summary>
	/// cipher may be absent and then reads as null. The other members are emitted even when null.
	/// </summary>
	[DataContract]
	public sealed class EncryptedDataRequest
	{
		private string pe;

		private string pf;

		private string pg;

		private int ph;

		private string pi;

		private string pj;

		[DataMember]
		public string data
		{
			get
			{
				return this.pe;
			}
			set
			{
				this.pe = value;
			}
		}

		[DataMember]
		public string salt
		{
			get
			{
				return this.pf;
			}
			set
			{
				this.pf = value;
			}
		}

		[DataMember]
		public string iv
		{
			get
			{
				return this.pg;
			}
			set
			{
				this.pg = value;
			}
		}

		[DataMember]
		public int iter
		{
			get
			{
				return this.ph;
			}
			set
			{
				this.ph = value;
			}
		}

		[DataMember]
		public string request_type
		{
			get
			{
				return this.pi;
			}
			set
			{
				this.pi = value;
			}
		}

		[DataMember(IsRequired = false)]
		public string cipher
		{
			get
			{
				return this.pj;
			}
			set
			{
				this.pj = value;
			}
		}
	}
	/// <summary>
	/// Mirrors EncryptedDataRequest field for field, with response_type in place of request_type.
	/// </summary>
	[DataContract]
	public sealed class EncryptedDataResponse
	{
		private string pk;

		private string pl;

		private string pm;

		private int pn;

		private string po;

		private string pp;

		[DataMember]
		public string data
		{
			get
			{
				return this.pk;
			}
			set
			{
				this.pk = value;
			}
		}

		[DataMember]
		public string salt
		{
			get
			{
				return this.pl;
			}
			set
			{
				this.pl = value;
			}
		}

		[DataMember]
		public string iv
		{
			get
			{
				return this.pm;
			}
			set
			{
				this.pm = value;
			}
		}

		[DataMember]
		public int iter
		{
			get
			{
				return this.pn;
			}
			set
			{
				this.pn = value;
			}
		}

		[DataMember]
		public string response_type
		{
			get
			{
				return this.po;
			}
			set
			{
				this.po = value;
			}
		}

		[DataMember(IsRequired = false)]
		public string cipher
		{
			get
			{
				return this.pp;
			}
			set
			{
				this.pp = value;
			}
		}
	}
	/// <summary>
	/// Carries only the user name to resolve.
	/// </summary>
	[DataContract]
	public sealed class ResolveUser
	{
		private string pq;

		[DataMember]
		public string user
		{
			get
			{
				return this.pq;
			}
			set
			{
				this.pq = value;
			}
		}
	}
	/// <summary>
	/// Carries only the user name to send the push to.
	/// </summary>
	[DataContract]
	public sealed class SendPush
	{
		private string pr;

		[DataMember]
		public string user
		{
			get
			{
				return this.pr;
			}
			set
			{
				this.pr = value;
			}
		}
	}
	[DataContract]
	public sealed class ValidateMfa
	{
		[DataMember]
		public string user;

		[DataMember]
		public string mfa_code;
	}
}
