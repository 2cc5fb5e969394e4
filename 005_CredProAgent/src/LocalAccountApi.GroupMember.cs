using System.Security.Principal;

public sealed partial class LocalAccountApi
{
	public sealed partial class GroupMember
	{
		public SecurityIdentifier Sid
		{
			get { return this.sid; }
			private set { this.sid = value; }
		}

		public string Domain
		{
			get { return this.domain; }
			private set { this.domain = value; }
		}

		public string Name
		{
			get { return this.name; }
			private set { this.name = value; }
		}

		public SID_NAME_USE SidNameUse
		{
			get { return this.sidNameUse; }
			private set { this.sidNameUse = value; }
		}
	}
}
