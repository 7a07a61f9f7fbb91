/*
 * Persists Active Directory domains in the SQLite table ADDomain: schema creation and upgrade,
 * loading, enabling and disabling, and credential storage. Refreshing from discovered domains is a
 * mark-and-sweep on the Updating bit. InitialiseUpdateSet sets it on every row, and each
 * discovered domain is then updated by DistinguishedName, clearing Updating and NotFound, or
 * inserted without Updating. Its controllers are refreshed next, and DisableNotFound finally flags
 * rows that were never cleared. Credentials are stored with the username and password protected
 * separately, their four blobs packed into an IndexedBinaryObject and saved as base64 text.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using zentenix.activedirectory;
using zentenix.log;
using zentenix.lapsui.db.common;
using zentenix.system.Data;
using zentenix.system.Security;

namespace zentenix.lapsui.db.LAPSDB.ActiveDirectory {
	[DatabaseAttr( 2, 1 )]
	public class ADDomain : IDatabaseTable {
		/// <summary>
		/// Values are stored as integers in the Status column, so adding a flag means choosing an
		/// unused bit. Default = 1 | 32 | 128 = 161.
		/// </summary>
		[Flags]
		public enum DomainStatus : int {
			Enabled = 1 << 0,
			NotFound = 1 << 1,
			RootDomain = 1 << 2,
			EnableSSL = 1 << 3,
			MeasurePerformance = 1 << 4,
			MonitorForChanges = 1 << 5,
			OnlyUpdateOvernight = 1 << 7,
			Updating = 1 << 10,

			Default = Enabled | MonitorForChanges | OnlyUpdateOvernight,
		}

		[Flags]
		public enum DomainConnectorType : int {
			None = 0,
			PrimaryLDAP = 1 << 0,
			PrimaryDirectorySearcher = 1 << 1,
			PrimarySecurityPrincipals = 1 << 2,
			SecondaryLDAP = 1 << 3,
			SecondaryDirectorySearcher = 1 << 4,
			SecondarySecurityPrincipals = 1 << 5,

			Default = PrimaryDirectorySearcher,
			PrimaryMethods = PrimaryLDAP | PrimaryDirectorySearcher | PrimarySecurityPrincipals,
			SecondaryMethods = SecondaryLDAP | SecondaryDirectorySearcher | SecondarySecurityPrincipals,
		}

		public long DomainID { get; private set; }
		public DomainStatus Status { get; set; } = DomainStatus.Default;
		public string DomainName { get; set; }
		public string DistinguishedName { get; set; }
		public string Forest { get; set; }
		public DomainConnectorType Connector { get; set; } = DomainConnectorType.PrimaryDirectorySearcher;
		public List<ADDomainController> DomainControllers { get; set; }
		public int CachePasswordDays { get; set; }

		/// <summary>
		/// ToString reports only whether this is set, as "Y" or "N", never its contents.
		/// </summary>
		private byte[] EncryptedCredentials { get; set; }

		public class PortInformation {
			public int LDAP { get; set; } = 389;
			public int LDAPSSL { get; set; } = 636;
			public int GlobalCatalog { get; set; } = 3268;
			public int GlobalCatalogSSL { get; set; } = 3269;
		}
		/// <summary>
		/// These defaults equal the column defaults in CreateTable, and Load and GetAllDomains
		/// overwrite them with the stored ports.
		/// </summary>
		public PortInformation Ports { get; set; } = new PortInformation();

		public DateTime LastUpdate { get; set; }
		/// <summary>
		/// Neither LastUpdate nor UpdateFrequency is selected by Load or GetAllDomains, so loaded
		/// objects keep 86400 and the default DateTime.
		/// </summary>
		public int UpdateFrequency { get; set; } = 86400;

		public bool MonitorForChanges {
			// Tests just the one bit; the setter sets or clears only that bit and keeps every
			// other Status flag.
			get { return ( Status & DomainStatus.MonitorForChanges ) == DomainStatus.MonitorForChanges; }
			set {
				if( value ) {
					Status |= DomainStatus.MonitorForChanges;
				} else {
					Status &= ~DomainStatus.MonitorForChanges;
				}
			}
		}

		public bool OnlyUpdateOvernight {
			get { return ( Status & DomainStatus.OnlyUpdateOvernight ) == DomainStatus.OnlyUpdateOvernight; }
			set {
				if( value ) {
					Status |= DomainStatus.OnlyUpdateOvernight;
				} else {
					Status &= ~DomainStatus.OnlyUpdateOvernight;
				}
			}
		}

		public override string ToString() {
			string returnValue = $"Domain: {DistinguishedName}, Forest: {Forest}, Status: { Status }, Connector: { Connector }, UN/PW: { ( EncryptedCredentials == null ? "N" : "Y" ) }";
			if( DomainControllers != null && DomainControllers.Count > 0 ) {
				returnValue += ", Controllers: " + string.Join( ", ", DomainControllers );
			}
			return returnValue;
		}

		public void CreateTable( SQLiteConnection connection ) {
			using( var command = new SQLiteCommand( connection ) ) {
				// UNIQUE on DistinguishedName keeps one row per domain DN, which GetDomainID and
				// RefreshUpdateExistingDomain rely on; inserting a second row with the same DN
				// fails with a constraint error.
				command.CommandText = "CREATE TABLE IF NOT EXISTS ADDomain ("
									+ "DomainID INTEGER PRIMARY KEY AUTOINCREMENT, "
					                + "DomainName VARCHAR(1000) NOT NULL, "
					                + "DistinguishedName VARCHAR(5000) NULL, "
					                + "Forest VARCHAR(1000) NOT NULL, "
					                + "Status INTEGER NOT NULL, "
					                + "CachePasswordDays INTEGER NOT NULL DEFAULT(0), "
									+ "Connector INTEGER NOT NULL, "
									+ "EncryptedCredentials VARCHAR(5000) NULL, "
					                + "PortLDAP INTEGER NOT NULL DEFAULT(389), "
					                + "PortLDAPSSL INTEGER NOT NULL DEFAULT(636), "
					                + "PortGC INTEGER NOT NULL DEFAULT(3268), "
					                + "PortGCSSL INTEGER NOT NULL DEFAULT(3269), "
									+ "LastUpdate DATETIME NULL, "
					                + "UpdateFrequency INTEGER NOT NULL DEFAULT(86400), "
					                + "UNIQUE (DistinguishedName) "
									+ ")";
				command.ExecuteNonQuery();
			}
		}

		public void UpdateTable( SQLiteConnection connection, long currentVersion, long newVersion ) {
			// CreateTable already includes CachePasswordDays, so only tables created before
			// version 2 need the column added.
			if( currentVersion < 2 ) {
				using( var command = new SQLiteCommand( connection ) ) {
					command.CommandText = "ALTER TABLE ADDomain ADD CachePasswordDays INTEGER NOT NULL DEFAULT(0)";
					command.ExecuteNonQuery();
				}
			}
		}

		private static void InitialiseUpdateSet() {
			using( var connection = DatabaseSettings.GetConnection( allowTotalUpdates: false ) ) {
				using( var command = new SQLiteCommand( connection ) ) {
					// Marks every row; rows still marked after the refresh are those no discovered
					// domain matched.
					command.CommandText = "UPDATE ADDomain SET Status = (Status | $updating)";
					command.Parameters.AddWithValue( "$updating", DomainStatus.Updating );
					command.ExecuteNonQuery();
				}
			}
		}
		public static long GetDomainID( string distinguishedName ) {
			// The DN is cut to start at the first "DC=" in any case, so
			// "OU=Sales,DC=corp,DC=local" is looked up as "DC=corp,DC=local". A DN with no "DC="
			// throws ArgumentException.
			int index = distinguishedName.IndexOf( "DC=", StringComparison.OrdinalIgnoreCase );
			if( index < 0 ) {
				throw new ArgumentException( "Invalid distinguishedName: " + distinguishedName );
			}
			if( index > 0 ) {
				distinguishedName = distinguishedName.Substring( index );
			}

			using( var connection = DatabaseSettings.GetConnection( allowTotalUpdates: false ) ) {
				using( var command = new SQLiteCommand( connection ) ) {
					command.CommandText = "SELECT DomainID FROM ADDomain WHERE DistinguishedName = $distName";
					command.Parameters.AddWithValue( "$distName", distinguishedName );
					using( var reader = new SQLiteDataReaderEx( command.ExecuteReader() ) ) {
						if( reader.Read() ) {
							return reader.SafeGetInt64( 0 );
						}
						// 0 means no row; RefreshDomainInformation treats any id of 0 or below as
						// a new domain.
						return 0;
					}
				}
			}
		}
		[Obsolete]
		public static void RefreshDomainList( DomainQueryConfig config ) {
			IReadOnlyList<DomainInfoEx> domains = null;
			try {
				domains = DomainInfoEx.GetDomains( config );
			} catch( Exception ex ) {
				Log.WriteException( "Exception getting domain information.", ex );
				return;
			}

			// Returning here, before InitialiseUpdateSet, leaves the stored domains untouched, so
			// a failed or empty discovery never marks them NotFound.
			if( domains == null || domains.Count == 0 ) {
				Log.Write( "Failed to find any domain information.", LogCat.Warning );
				return;
			}

			var adomains = new List<ADDomain>();
			foreach( var m_domain in domains ) {
				// New objects start from DomainStatus.Default (161); a root domain with SSL ends
				// as 161 | 4 | 8 = 173.
				var a_domain = new ADDomain() {
					DomainName = m_domain.Name,
					Forest = m_domain.ForestName,
					DistinguishedName = m_domain.DistinguishedName,
				};
				if( m_domain.IsRoot ) {
					a_domain.Status |= DomainStatus.RootDomain;
				}
				if( m_domain.SSLSupported ) {
					a_domain.Status |= DomainStatus.EnableSSL;
				}
				if( m_domain.DomainControllers != null && m_domain.DomainControllers.Count > 0 ) {
					a_domain.DomainControllers = new List<ADDomainController>();
					foreach( var m_controller in m_domain.DomainControllers ) {
						var a_controller = new ADDomainController() {
							ServerName = m_controller.ServerName,
							SiteName = m_controller.SiteName,
						};
						if( m_controller.GlobalCatalog ) {
							a_controller.Status = a_controller.Status | ADDomainController.DomainControllerStatus.GlobalCatalog;
						}
						if( m_controller.ReadOnly ) {
							a_controller.Status = a_controller.Status | ADDomainController.DomainControllerStatus.ReadOnly;
						}
						a_domain.DomainControllers.Add( a_controller );
					}
				} else {
					Log.Write( "The domain with DN " + m_domain.DistinguishedName + " did not return any domain controllers.", LogCat.Warning );
				}
				adomains.Add( a_domain );
			}

			RefreshDomainInformation( adomains );
		}

		private static void RefreshDomainInformation( IReadOnlyList<ADDomain> domains ) {
			// Marking must come first, and DisableNotFound last, or domains found in this refresh
			// would be flagged NotFound.
			InitialiseUpdateSet();
			foreach( var domain in domains ) {
				// Domains with a blank DN are neither updated nor inserted, and their controllers
				// are not refreshed.
				if( !string.IsNullOrWhiteSpace( domain.DistinguishedName ) ) {
					long domainId = GetDomainID( domain.DistinguishedName );
					if( domainId > 0 ) {
						domain.DomainID = domainId;
						// Only name, forest and the Updating and NotFound bits are refreshed. User-set status
						// flags, connector and ports are kept.
						domain.RefreshUpdateExistingDomain();
					} else {
						domain.RefreshInsertNewDomain();
					}
					// If the insert failed, DomainID is still 0 and the controllers are refreshed
					// under that id.
					ADDomainController.RefreshDomainControllers( domain.DomainID, domain.DomainControllers );
				}
			}
			DisableNotFound();
		}

		private bool RefreshInsertNewDomain() {
			using( var connection = DatabaseSettings.GetConnection( allowTotalUpdates: false ) ) {
				using( var command = new SQLiteCommand( connection ) ) {
					command.CommandText = "INSERT INTO ADDomain (DomainName, DistinguishedName, Forest, Status, Connector, LastUpdate) VALUES ($name, $distinguishedName, $forest, $status, $connector, DATETIME('now'))";
					// Clears Updating on the object before it is bound, so the new row never looks
					// unfound to DisableNotFound.
					Status &= ~DomainStatus.Updating;
					command.Parameters.AddWithValue( "$name", DomainName );
					command.Parameters.AddWithValue( "$distinguishedName", DistinguishedName );
					command.Parameters.AddWithValue( "$forest", Forest );
					command.Parameters.AddWithValue( "$status", (long) Status );
					command.Parameters.AddWithValue( "$connector", (long) Connector );
					if( command.ExecuteNonQuery() > 0 ) {
						// The last insert row id is tracked per SQLite connection, so it must be
						// read on the connection that ran the INSERT.
						DomainID = connection.LastInsertRowId;
						return true;
					}
					return false;
				}
			}
		}

		private bool RefreshUpdateExistingDomain() {
			using( var connection = DatabaseSettings.GetConnection( allowTotalUpdates: false ) ) {
				using( var command = new SQLiteCommand( connection ) ) {
					// Matched by DN, not DomainID. A row with Status 1187 (1024 | 161 | 2) becomes
					// 1187 & ~1026 = 161.
					command.CommandText = "UPDATE ADDomain SET DomainName = $name, Forest = $forest, Status = (Status & ~($updating | $notfound)), LastUpdate = DATETIME('now') WHERE DistinguishedName = $distinguishedName";
					command.Parameters.AddWithValue( "$name", DomainName );
					command.Parameters.AddWithValue( "$distinguishedName", DistinguishedName );
					command.Parameters.AddWithValue( "$forest", Forest );
					command.Parameters.AddWithValue( "$updating", (int) DomainStatus.Updating );
					command.Parameters.AddWithValue( "$notfound", (int) DomainStatus.NotFound );
					return command.ExecuteNonQuery() > 0;
				}
			}
		}
		private static int DisableNotFound() {
			using( var connection = DatabaseSettings.GetConnection( allowTotalUpdates: false ) ) {
				using( var command = new SQLiteCommand( connection ) ) {
					// Unmatched rows get NotFound added and keep Updating until a later refresh
					// matches them; the returned count is ignored by RefreshDomainInformation.
					command.CommandText = "UPDATE ADDomain SET Status = Status | $notfound, LastUpdate = DATETIME('now') WHERE (Status & $updating) = $updating";
					command.Parameters.AddWithValue( "$notfound", DomainStatus.NotFound );
					command.Parameters.AddWithValue( "$updating", DomainStatus.Updating );
					return command.ExecuteNonQuery();
				}
			}
		}
		public static bool EnableDomain( long domainId ) {
			using( var connection = DatabaseSettings.GetConnection( allowTotalUpdates: false ) ) {
				using( var command = new SQLiteCommand( connection ) ) {
					// Changes only the Enabled bit of one row and returns false when no row has
					// this id.
					command.CommandText = "UPDATE ADDomain SET Status = Status | $enabled WHERE DomainID = $domainId";
					command.Parameters.AddWithValue( "$domainId", domainId );
					command.Parameters.AddWithValue( "$enabled", DomainStatus.Enabled );
					return command.ExecuteNonQuery() > 0;
				}
			}
		}
		public static bool DisableDomain( long domainId ) {
			using( var connection = DatabaseSettings.GetConnection( allowTotalUpdates: false ) ) {
				using( var command = new SQLiteCommand( connection ) ) {
					// Clears only the Enabled bit; NotFound, RootDomain and the user-set flags
					// stay as they were.
					command.CommandText = "UPDATE ADDomain SET Status = Status & ~$enabled WHERE DomainID = $domainId";
					command.Parameters.AddWithValue( "$domainId", domainId );
					command.Parameters.AddWithValue( "$enabled", DomainStatus.Enabled );
					return command.ExecuteNonQuery() > 0;
				}
			}
		}
		public static IReadOnlyList<ADDomain> GetAllDomains() {
			using( var connection = DatabaseSettings.GetConnection( allowTotalUpdates: false ) ) {
				using( var command = new SQLiteCommand( connection ) ) {
					// Rows are ordered by Forest, then DomainName. Controllers and credentials are
					// not read, so DomainControllers stays null on the returned objects.
					command.CommandText = "SELECT DomainID, DomainName, DistinguishedName, Forest, Status, CachePasswordDays, Connector, PortLDAP, PortLDAPSSL, PortGC, PortGCSSL FROM ADDomain ORDER BY Forest ASC, DomainName ASC";
					using( var reader = new SQLiteDataReaderEx( command.ExecuteReader() ) ) {
						var returnValue = new List<ADDomain>();
						while( reader.Read() ) {
							// Each row is read in its own try, so one unreadable row is logged and
							// skipped while the rest are still returned.
							try {
								var domain = new ADDomain() {
									DomainID = reader.SafeGetInt64( "DomainID", true ),
									DomainName = reader.SafeGetString( "DomainName", true ),
									DistinguishedName = reader.SafeGetString( "DistinguishedName", true ),
									Forest = reader.SafeGetString( "Forest", true ),
									Status = (DomainStatus) reader.SafeGetInt64( "Status", true ),
									CachePasswordDays = (int) reader.SafeGetInt64( "CachePasswordDays", true ),
									Connector = (DomainConnectorType) reader.SafeGetInt64( "Connector", true ),
								};
								// Rows with an id of 0 or below are dropped from the list.
								if( domain.DomainID > 0 ) {
									domain.Ports = new PortInformation() {
										LDAP = reader.SafeGetInt32( "PortLDAP", true ),
										LDAPSSL = reader.SafeGetInt32( "PortLDAPSSL", true ),
										GlobalCatalog = reader.SafeGetInt32( "PortGC", true ),
										GlobalCatalogSSL = reader.SafeGetInt32( "PortGCSSL", true ),
									};
									returnValue.Add( domain );
								}
							} catch( Exception ex ) {
								Log.WriteException( "Exception reading domain information from the database.", ex );
							}
						}
						return returnValue;
					}
				}
			}
		}
		public static ADDomain Load( long domainId ) {
			using( var connection = DatabaseSettings.GetConnection( allowTotalUpdates: false ) ) {
				using( var command = new SQLiteCommand( connection ) ) {
					command.CommandText = "SELECT DomainID, DomainName, DistinguishedName, Forest, Status, CachePasswordDays, Connector, PortLDAP, PortLDAPSSL, PortGC, PortGCSSL FROM ADDomain WHERE   DomainID = $domainId";
					command.Parameters.AddWithValue( "$domainId", domainId );
					using( var reader = new SQLiteDataReaderEx( command.ExecuteReader() ) ) {
						// Returns null when no row exists, when the id read is 0 or below, or when
						// reading fails.
						if( !reader.Read() ) {
							return null;
						}

						try {
							var domain = new ADDomain() {
								DomainID = reader.SafeGetInt64( "DomainID", true ),
								DomainName = reader.SafeGetString( "DomainName", true ),
								DistinguishedName = reader.SafeGetString( "DistinguishedName", true ),
								Forest = reader.SafeGetString( "Forest", true ),
								Status = (DomainStatus) reader.SafeGetInt64( "Status", true ),
								CachePasswordDays = (int) reader.SafeGetInt64( "CachePasswordDays", true ),
								Connector = (DomainConnectorType) reader.SafeGetInt64( "Connector", true ),
							};
							if( domain.DomainID > 0 ) {
								domain.Ports = new PortInformation() {
									LDAP = reader.SafeGetInt32( "PortLDAP", true ),
									LDAPSSL = reader.SafeGetInt32( "PortLDAPSSL", true ),
									GlobalCatalog = reader.SafeGetInt32( "PortGC", true ),
									GlobalCatalogSSL = reader.SafeGetInt32( "PortGCSSL", true ),
								};
								return domain;
							}
							return null;
						} catch( Exception ex ) {
							Log.WriteException( "Exception reading domain information from the database.", ex );
							return null;
						}
					}
				}
			}
		}

		public static bool SetCredentials( long domainId, string username, string password ) {
			using( var connection = DatabaseSettings.GetConnection( allowTotalUpdates: false ) ) {
				using( var command = new SQLiteCommand( connection ) ) {
					command.CommandText = "UPDATE ADDomain SET EncryptedCredentials = $creds WHERE DomainID = $domainId";
					command.Parameters.AddWithValue( "$domainId", domainId );
					string encCreds = null;
					// A blank username or password leaves encCreds null, so the call writes NULL
					// and clears any stored credentials.
					if( !string.IsNullOrWhiteSpace( username ) && !string.IsNullOrWhiteSpace( password ) ) {
						try {
							byte[] encUserName = Encryption.Protect( Encryption.StringToBytes( username ), out byte[] entropyUserName );
							byte[] encPassword = Encryption.Protect( Encryption.StringToBytes( password ), out byte[] entropyPassword );
							// If any protected blob or entropy comes back null, encCreds stays
							// null and the column is cleared without an error being reported.
							if( encUserName != null && encPassword != null && entropyUserName != null && entropyPassword != null ) {
								var ibo = new IndexedBinaryObject();
								// Layout is index 0 protected username, 1 its entropy, 2 protected
								// password, 3 its entropy; GetCredentials reads the same indices,
								// so both must change together.
								ibo.AddDataAtIndex( 0, encUserName );
								ibo.AddDataAtIndex( 1, entropyUserName );
								ibo.AddDataAtIndex( 2, encPassword );
								ibo.AddDataAtIndex( 3, entropyPassword );
								encCreds = Convert.ToBase64String( ibo.Pack() );
							}
						} catch( Exception ex ) {
							Log.WriteException( "Exception encrypting domain credentials.", ex );
							return false;
						}
					}
					command.Parameters.AddWithValue( "$creds", encCreds );
					// Returns false when no row has this id.
					return command.ExecuteNonQuery() > 0;
				}
			}
		}
		public static void GetCredentials( long domainId, out string username, out string password ) {
			// Both outputs start as null, so each early return, including a missing row or a
			// failure, leaves them null.
			username = null;
			password = null;
			using( var connection = DatabaseSettings.GetConnection( allowTotalUpdates: false ) ) {
				using( var command = new SQLiteCommand( connection ) ) {
					command.CommandText = "SELECT EncryptedCredentials FROM ADDomain WHERE DomainID = $domainId";
					command.Parameters.AddWithValue( "$domainId", domainId );
					// A NULL column comes back as DBNull and a missing row as null; neither is a
					// string, so both skip decoding.
					if( command.ExecuteScalar() is string encCreds ) {
						if( string.IsNullOrWhiteSpace( encCreds ) ) {
							return;
						}
						try {
							byte[] rawIbo = Convert.FromBase64String( encCreds );
							var ibo = new IndexedBinaryObject();
							ibo.UnPack( rawIbo );

							byte[] encUserName = ibo.GetDataAtIndex( 0 );
							byte[] entUserName = ibo.GetDataAtIndex( 1 );
							byte[] encPassword = ibo.GetDataAtIndex( 2 );
							byte[] entPassword = ibo.GetDataAtIndex( 3 );
							// The username is assigned before the password is decrypted, so a
							// failure on the password leaves the username set and the password
							// null.
							username = Encryption.BytesToString( Encryption.UnProtect( encUserName, entUserName ) );
							password = Encryption.BytesToString( Encryption.UnProtect( encPassword, entPassword ) );
						} catch( Exception ex ) {
							Log.WriteException( "Exception reading domain credentials.", ex );
							return;
						}
					}
				}
			}
		}
	}
}
