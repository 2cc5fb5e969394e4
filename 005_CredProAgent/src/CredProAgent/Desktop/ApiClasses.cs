using BeldeZa.API;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CredProAgent.Desktop
{
	[DataContract]
	public sealed class CheckLoginResponse
	{
		/// <summary>
		/// IsRequired makes deserialization fail when either member is absent.
		/// </summary>
		[DataMember(IsRequired = true)]
		public bool success;

		[DataMember(IsRequired = true)]
		public int offline_code;
	}
	/// <summary>
	/// Adds environment_url and domain to the platform and machine_name sent by the base class.
	/// </summary>
	[DataContract]
	internal class DesktopBaseRequestV1 : DesktopBaseRequest
	{
		private string _environment_url;

		private string _domain;

		[DataMember]
		public string environment_url
		{
			get
			{
				return this._environment_url;
			}
			set
			{
				this._environment_url = value;
			}
		}

		[DataMember]
		public string domain
		{
			get
			{
				return this._domain;
			}
			set
			{
				this._domain = value;
			}
		}
	}
	/// <summary>
	/// platform is fixed and machine_name is read when the object is constructed. The private
	/// properties are still serialized because DataMember applies to non-public members.
	/// </summary>
	[DataContract]
	internal class DesktopBaseRequest
	{
		private string _platform = ResourceStrings.nr(1463409128);

		private string _machine_name = Environment.MachineName;

		internal DesktopBaseRequest()
		{
		}

		[DataMember]
		private string platform
		{
			get
			{
				return this._platform;
			}
			set
			{
				this._platform = value;
			}
		}

		[DataMember]
		private string machine_name
		{
			get
			{
				return this._machine_name;
			}
			set
			{
				this._machine_name = value;
			}
		}
	}
	/// <summary>
	/// Adds user, password, MFA code and access token on top of the V1 base fields.
	/// </summary>
	[DataContract]
	internal sealed class ElevatedValidateMfaRequest : DesktopBaseRequestV1
	{
		private string _user;

		private string _password;

		private string _mfa_code;

		private string _access_token;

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
		public string password
		{
			get
			{
				return this._password;
			}
			set
			{
				this._password = value;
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
		public string access_token
		{
			get
			{
				return this._access_token;
			}
			set
			{
				this._access_token = value;
			}
		}
	}
	/// <summary>
	/// No member is required, so an absent one deserializes as null, 0 or false.
	/// </summary>
	[DataContract]
	public sealed class ElevatedValidateMfaResponse
	{
		[DataMember]
		public string cipher;

		[DataMember]
		public string data;

		[DataMember]
		public int iter;

		[DataMember]
		public string iv;

		[DataMember]
		public int offline_code;

		[DataMember]
		public string salt;

		[DataMember]
		public bool success;
	}
	[DataContract]
	public sealed class ElevationRule
	{
		[DataMember]
		public int id;

		[DataMember]
		public string name;

		[DataMember]
		public string sha_hash;

		[DataMember]
		public string status;

		[DataMember]
		public bool enabled;
	}
	[DataContract]
	public sealed class ElevationRulesRequestFilter
	{
		[DataMember]
		public string user_kind;

		[DataMember]
		public string user_principal_name;

		/// <summary>
		/// sha_hash is left out of the output when null.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public string sha_hash;
	}
	[DataContract]
	public sealed class ElevationRulesResponse
	{
		[DataMember]
		public int total_entries;

		[DataMember]
		public List<ElevationRule> elevation_rules;
	}
}
