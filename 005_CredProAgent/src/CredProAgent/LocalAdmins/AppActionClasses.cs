using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CredProAgent.LocalAdmins
{
	/// <summary>
	/// Each field is serialized under its own name.
	/// </summary>
	[DataContract]
	public sealed class ActionUpdate
	{
		/// <summary>Gets or sets the action status.</summary>
		[DataMember]
		public string status;

		/// <summary>Gets or sets the status code.</summary>
		[DataMember]
		public int code;

		/// <summary>Gets or sets the message.</summary>
		[DataMember]
		public string message;
	}
	[DataContract]
	public sealed class AdminData
	{
		/// <summary>
		/// The wire name local_admins differs from the member name.
		/// </summary>
		[DataMember(Name = "local_admins")]
		public List<LocalUser> LocalAdmins;
	}
	/// <summary>
	/// Property names are the wire names. The parameters dictionary holds values of any type.
	/// </summary>
	[DataContract]
	public sealed class AgentAction
	{
		private string _action_guid;

		private string _action;

		private string _description;

		private string _object_sid;

		private string _status;

		private IDictionary<string, object> _parameters;

		[DataMember]
		public string action_guid
		{
			get
			{
				return this._action_guid;
			}
			set
			{
				this._action_guid = value;
			}
		}

		[DataMember]
		public string action
		{
			get
			{
				return this._action;
			}
			set
			{
				this._action = value;
			}
		}

		[DataMember]
		public string description
		{
			get
			{
				return this._description;
			}
			set
			{
				this._description = value;
			}
		}

		[DataMember]
		public string object_sid
		{
			get
			{
				return this._object_sid;
			}
			set
			{
				this._object_sid = value;
			}
		}

		[DataMember]
		public string status
		{
			get
			{
				return this._status;
			}
			set
			{
				this._status = value;
			}
		}

		[DataMember]
		public IDictionary<string, object> parameters
		{
			get
			{
				return this._parameters;
			}
			set
			{
				this._parameters = value;
			}
		}

		/// <summary>
		/// Joins action, description, action_guid and object_sid with fixed separators. A null
		/// field contributes empty text.
		/// </summary>
		public override string ToString()
		{
			return ResourceStrings.nr(1463409126) + this.action + ResourceStrings.nr(1463408917) + this.description + ResourceStrings.nr(1463408917) + this.action_guid + ResourceStrings.nr(1463408910) + this.object_sid;
		}
	}
}
