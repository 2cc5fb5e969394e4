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
		private int _receiveTimeout = 8000;

		private ResolveUser _resolve_user;

		private SendPush _send_push;

		private ElevationRulesFilter _elevation_rules;

		private EncryptedDataRequest _crypt_data_request;

		[DataMember(Name = "receive_timeout")]
		public int ReceiveTimeout
		{
			get
			{
				return this._receiveTimeout;
			}
			set
			{
				this._receiveTimeout = value;
			}
		}

		[DataMember]
		public ResolveUser resolve_user
		{
			get
			{
				return this._resolve_user;
			}
			set
			{
				this._resolve_user = value;
			}
		}

		[DataMember]
		public SendPush send_push
		{
			get
			{
				return this._send_push;
			}
			set
			{
				this._send_push = value;
			}
		}

		[DataMember]
		public ElevationRulesFilter elevation_rules
		{
			get
			{
				return this._elevation_rules;
			}
			set
			{
				this._elevation_rules = value;
			}
		}

		[DataMember]
		public EncryptedDataRequest crypt_data_request
		{
			get
			{
				return this._crypt_data_request;
			}
			set
			{
				this._crypt_data_request = value;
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
		private ResolveUserResponse _resolve_user_response;

		private SendPushResponse _send_push_response;

		private ErrorInfo _error_response;

		private ElevationRulesResponse _elevation_rules_response;

		private EncryptedDataResponse _encrypted_data_response;

		[DataMember(EmitDefaultValue = false)]
		public ResolveUserResponse resolve_user_response
		{
			get
			{
				return this._resolve_user_response;
			}
			set
			{
				this._resolve_user_response = value;
			}
		}

		[DataMember(EmitDefaultValue = false)]
		public SendPushResponse send_push_response
		{
			get
			{
				return this._send_push_response;
			}
			set
			{
				this._send_push_response = value;
			}
		}

		[DataMember(EmitDefaultValue = false)]
		public ErrorInfo error_response
		{
			get
			{
				return this._error_response;
			}
			set
			{
				this._error_response = value;
			}
		}

		[DataMember(EmitDefaultValue = false)]
		public ElevationRulesResponse elevation_rules_response
		{
			get
			{
				return this._elevation_rules_response;
			}
			set
			{
				this._elevation_rules_response = value;
			}
		}

		[DataMember(EmitDefaultValue = false)]
		public EncryptedDataResponse encrypted_data_response
		{
			get
			{
				return this._encrypted_data_response;
			}
			set
			{
				this._encrypted_data_response = value;
			}
		}
	}
	[DataContract]
	public sealed class CheckLogin
	{
		private string _request_id;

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
		private string _full_username;

		private string _file_path;

		private ElevationRulesFilter.RulesRequestType _rules_type;

		[DataMember]
		public string full_username
		{
			get
			{
				return this._full_username;
			}
			set
			{
				this._full_username = value;
			}
		}

		[DataMember]
		public string file_path
		{
			get
			{
				return this._file_path;
			}
			set
			{
				this._file_path = value;
			}
		}

		[DataMember]
		public ElevationRulesFilter.RulesRequestType rules_type
		{
			get
			{
				return this._rules_type;
			}
			set
			{
				this._rules_type = value;
			}
		}
	}
	/// <summary>
	/// cipher may be absent and then reads as null. The other members are emitted even when null.
	/// </summary>
	[DataContract]
	public sealed class EncryptedDataRequest
	{
		private string _data;

		private string _salt;

		private string _iv;

		private int _iter;

		private string _request_type;

		private string _cipher;

		[DataMember]
		public string data
		{
			get
			{
				return this._data;
			}
			set
			{
				this._data = value;
			}
		}

		[DataMember]
		public string salt
		{
			get
			{
				return this._salt;
			}
			set
			{
				this._salt = value;
			}
		}

		[DataMember]
		public string iv
		{
			get
			{
				return this._iv;
			}
			set
			{
				this._iv = value;
			}
		}

		[DataMember]
		public int iter
		{
			get
			{
				return this._iter;
			}
			set
			{
				this._iter = value;
			}
		}

		[DataMember]
		public string request_type
		{
			get
			{
				return this._request_type;
			}
			set
			{
				this._request_type = value;
			}
		}

		[DataMember(IsRequired = false)]
		public string cipher
		{
			get
			{
				return this._cipher;
			}
			set
			{
				this._cipher = value;
			}
		}
	}
	/// <summary>
	/// Mirrors EncryptedDataRequest field for field, with response_type in place of request_type.
	/// </summary>
	[DataContract]
	public sealed class EncryptedDataResponse
	{
		private string _data;

		private string _salt;

		private string _iv;

		private int _iter;

		private string _response_type;

		private string _cipher;

		[DataMember]
		public string data
		{
			get
			{
				return this._data;
			}
			set
			{
				this._data = value;
			}
		}

		[DataMember]
		public string salt
		{
			get
			{
				return this._salt;
			}
			set
			{
				this._salt = value;
			}
		}

		[DataMember]
		public string iv
		{
			get
			{
				return this._iv;
			}
			set
			{
				this._iv = value;
			}
		}

		[DataMember]
		public int iter
		{
			get
			{
				return this._iter;
			}
			set
			{
				this._iter = value;
			}
		}

		[DataMember]
		public string response_type
		{
			get
			{
				return this._response_type;
			}
			set
			{
				this._response_type = value;
			}
		}

		[DataMember(IsRequired = false)]
		public string cipher
		{
			get
			{
				return this._cipher;
			}
			set
			{
				this._cipher = value;
			}
		}
	}
	/// <summary>
	/// Carries only the user name to resolve.
	/// </summary>
	[DataContract]
	public sealed class ResolveUser
	{
		private string _user;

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
	/// Carries only the user name to send the push to.
	/// </summary>
	[DataContract]
	public sealed class SendPush
	{
		private string _user;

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
	public sealed class ValidateMfa
	{
		[DataMember]
		public string user;

		[DataMember]
		public string mfa_code;
	}
}
