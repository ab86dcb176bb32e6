/*
 * Holds the connection details of one database, kept as a document in MongoDB, and opens a MongoDB
 * or a PostgreSQL connection from them according to DBType. checkConnection tries the matching
 * kind of connection and turns any failure or timeout into false. getDBParams lists the fields
 * without Password. Equality and hash go by Id alone, so copies with the same Id count as one
 * database whatever their other fields hold.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace sqCore
{
	public class sqDB
	{
		public ObjectId Id { get; set; }
		public string Name { get; set; }
		public string Host { get; set; }
		public string ServiceName { get; set; }
		public string Port { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		/// <summary>
		/// The enum is stored in BSON as its name, such as "PostgreSql", rather than as a number.
		/// </summary>
		[BsonRepresentation(BsonType.String)]
		public sqHelpper.DBType DBType { get; set; }

		public sqDB()
		{
		}

		public sqDB(string Name, string Host, string ServiceName, string DBType, string Port, string UserName, string Password)
		{
			this.Name = Name;
			this.Host = Host;
			this.ServiceName = ServiceName;
			// The parse ignores case, so "postgresql" gives PostgreSql; unknown text leaves Type
			// at its default, Mongo, without error.
			Enum.TryParse(DBType, true, out sqHelpper.DBType Type);
			this.DBType = Type;
			this.Port = Port;
			this.UserName = UserName;
			this.Password = Password;
		}

		public MongoDatabase makeMongoConnection()
		{
			// Escaping keeps characters such as @ or : in the credentials from breaking the URL;
			// with no user name the credentials part is left out.
			string Credentials = string.IsNullOrEmpty(UserName) ? "" : $"{Uri.EscapeDataString(UserName)}:{Uri.EscapeDataString(Password ?? "")}@";
			return new MongoServer($"mongodb://{Credentials}{Host}:{Port}").GetDatabase(ServiceName);
		}

		internal NpgsqlConnection makePostgreSqlConnection()
		{
			var Builder = new NpgsqlConnectionStringBuilder { Host = Host, Port = int.Parse(Port), Database = ServiceName, Username = UserName, Password = Password, Timeout = 5 };
			return new NpgsqlConnection(Builder.ConnectionString);
		}

		public bool checkConnection()
		{
			try
			{
				if (DBType == sqHelpper.DBType.Mongo)
				{
					var Connection = makeMongoConnection();
					try
					{
						// Wait gives false after 5000 ms without an answer and throws if the ping
						// failed, which the outer catch turns into false.
						return Task.Run(() => Connection.RunCommand(new BsonDocument("ping", 1))).Wait(5000);
					}
					finally
					{
						Connection.Server.Disconnect();
					}
				}
				using (var Connection = makePostgreSqlConnection())
				{
					Connection.Open();
					return true;
				}
			}
			catch
			{
				return false;
			}
		}

		public Dictionary<string, string> getDBParams()
		{
			return new Dictionary<string, string> { { "Name", Name }, { "Host", Host }, { "ServiceName", ServiceName }, { "DBType", DBType.ToString() }, { "Port", Port }, { "UserName", UserName } };
		}

		public override bool Equals(object Other)
		{
			return Other is sqDB DB && DB.Id == Id;
		}

		public override int GetHashCode()
		{
			return Id.GetHashCode();
		}
	}
}
