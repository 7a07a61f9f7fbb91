/*
 * Rebuilds the database's Active Directory container tree from one domain container tree with a
 * mark-and-sweep pass. First every AD-type container row gets the to-be-removed bit and pending
 * changes are purged. A recursive walk then loads each container by GUID, inserting new ones or
 * calling SetStateNormal and registering moves, renames and DN changes, and the changes are
 * merged. Rows that still carry the bit afterwards are set to the deleted state and purged again.
 * Deleted rows older than a grace period are removed. A static flag set under a lock keeps passes
 * from overlapping.
 */
using System;
using System.Threading;
using zentenix.lapsui.db.common;
using zentenix.log;

namespace zentenix.lapsui.db.LAPSDB.ActiveDirectory {

	public class ADContainerUpdateNT {
		/// <summary>
		/// This static flag is checked and set under a lock, so only one thread can start a pass
		/// at a time.
		/// </summary>
		public static bool UpdateRunning { get; private set; } = false;

		/// <summary>
		/// Guards only the check-and-set of UpdateRunning; the pass itself runs outside the lock.
		/// </summary>
		private static readonly object updateLock = new object();

		private static int initiateUpdateOperation() {
			using( var connection = DatabaseSettings.GetConnection( allowTotalUpdates: false ) ) {
				using( var command = new System.Data.SQLite.SQLiteCommand( connection ) ) {
					// ORs bit 1 into State and leaves the other bits as they are, so every AD-type
					// row starts the pass marked; the returned count is not used by the caller.
					command.CommandText = "UPDATE ADContainer SET State = State | $toBeRemoved WHERE ContainerType = $typead";

					command.Parameters.AddWithValue( "$toBeRemoved", 1 );
					command.Parameters.AddWithValue( "$typead", 0 );
					return command.ExecuteNonQuery();
				}
			}
		}
		private static int markLegacyContainersAsDeleted() {
			using( var connection = common.DatabaseSettings.GetConnection( allowTotalUpdates: false ) ) {
				using( var command = new System.Data.SQLite.SQLiteCommand( connection ) ) {
					// Replaces the whole State with 2, dropping any other bits. The statement does
					// not touch LastUpdate, so the grace period later counts from the row's
					// earlier LastUpdate.
					command.CommandText = "UPDATE ADContainer SET State = $deleted WHERE (State & $toBeRemoved) = $toBeRemoved AND ContainerType = $typead ";

					command.Parameters.AddWithValue( "$deleted", 2 );
					command.Parameters.AddWithValue( "$toBeRemoved", 1 );
					command.Parameters.AddWithValue( "$typead", 0 );
					return command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Default 168 hours is seven days: a pass run at noon removes only deleted rows last
		/// updated before noon seven days earlier.
		/// </summary>
		private static int deletedRemovedContainers( int safePeriodHours = 168 ) {
			using( var connection = common.DatabaseSettings.GetConnection( allowTotalUpdates: false ) ) {
				using( var command = new System.Data.SQLite.SQLiteCommand( connection ) ) {
					// Matches State exactly equal to 2, so rows carrying any extra bit are kept.
					command.CommandText = "DELETE FROM ADContainer WHERE State = $deleted AND LastUpdate < $cutoff AND ContainerType = $typead ";

					command.Parameters.AddWithValue( "$deleted", 2 );
					command.Parameters.AddWithValue( "$typead", 0 );
					var cutoff = DateTime.Now - new TimeSpan( safePeriodHours, 0, 0 );
					command.Parameters.AddWithValue( "$cutoff", DatabaseSettings.DateTimeToDBString( cutoff ) );
					return command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Returns false without doing anything when a pass is already running. The order matters:
		/// the marks must be set before the walk, and changes must be merged before the sweep, so
		/// that moved or renamed containers are not treated as gone.
		/// </summary>
		public static bool UpdateStructure( activedirectory.Containers.DomainContainer domainContainer, CancellationToken cancellationToken ) {
			lock( updateLock ) {
				if( UpdateRunning ) {
					Log.Write( "Directory update operation already in progress.", LogCat.Warning );
					return false;
				}

				UpdateRunning = true;
			}
			try {
				initiateUpdateOperation();
				ADContainerChange.Purge();
				if( doUpdateStructure( domainContainer, 0, cancellationToken ) ) {
					ADContainerChange.MergeChanges();

					var markedContainers = markLegacyContainersAsDeleted();
					if( markedContainers > 0 ) {
						Log.Write( "Removed {0} legacy containers.", LogCat.Informational, markedContainers );
					}
					ADContainerChange.Purge();

					// Its row count is ignored; if it throws, the catch below returns false even
					// though changes were already merged and marks applied.
					deletedRemovedContainers();

					return true;
				}
				return false;
			} catch( OperationCanceledException ) {
				Log.Write( "The Structure Update operation was cancelled, purging unresolved changes.", LogCat.Warning );
				ADContainerChange.Purge();
				return false;
			} catch( Exception ex ) {
				Log.WriteException( "Exception in AD UpdateStructure method.", ex );
				ADContainerChange.Purge();
				return false;
			} finally {
				// Runs on every exit path, including the false returns and caught exceptions.
				UpdateRunning = false;
			}
		}

		private static bool doUpdateStructure( activedirectory.Containers.DomainContainer domainContainer, long parentId, CancellationToken cancellationToken ) {
			// Recursive depth-first step; the root is called with parentId 0, and each child
			// receives this container's ContainerID as its parent.
			Log.Write( "doUpdateStructureNT({0}, {1}, {2})", LogCat.Debug, domainContainer.DistinguishedName, domainContainer.GUID, parentId );

			//### does container with this GUID exist?
			try {
				ADContainer container = new ADContainer();
				// With includeDeleted false, a row already in the deleted state is not matched, so
				// the same GUID gets a new row inserted.
				if( !container.LoadByGUID( domainContainer.GUID, includeDeleted: false, includeDisabled: true ) ) {
					//### if GUID not exist: create it
					Log.Write( "New container found at {0}", LogCat.Informational, domainContainer.DistinguishedName );
					container = new ADContainer() {
						ContainerID = 0,
                        ParentID = parentId,
						Name = domainContainer.Name,
						DistinguishedName = domainContainer.DistinguishedName,
						GUID = domainContainer.GUID,
						ContainerType = ADContainer.ContainerTypeValue.ActiveDirectory,
					};

					if( !container.InsertForUpdateOperation() ) {
						Log.Write( "Failed to insert container: {0}", LogCat.Critical, domainContainer.DistinguishedName );
						return false;
					}
				} else {
					//### if GUID exist: cancel update_in_progress flag and check changes for parent_id, name, and path
					container.SetStateNormal();

					// Only one change is registered per container: a parent change takes
					// precedence over a rename, and a rename over a DN-only change.
					if( container.ParentID != parentId ) {
						Log.Write( "Container {0} has moved to {1} ({2} <> {3}).", LogCat.Informational, container.DistinguishedName, domainContainer.DistinguishedName, container.ParentID, parentId );
						// A move passes the new parentId; the rename and DN branches keep the
						// stored ParentID.
						ADContainerChange.RegisterChange( container.ContainerID, parentId, domainContainer.Name, container.DistinguishedName, domainContainer.DistinguishedName );
					} else if( container.Name != domainContainer.Name ) {
						Log.Write( "Container {0} has been renamed from '{1}' to '{2}'.", LogCat.Informational, container.DistinguishedName, container.Name, domainContainer.Name );
						ADContainerChange.RegisterChange( container.ContainerID, container.ParentID, domainContainer.Name, container.DistinguishedName, domainContainer.DistinguishedName );
					} else if( container.DistinguishedName != domainContainer.DistinguishedName ) {
						Log.Write( "The Distinguished Name of container {0} has changed to {1}.", LogCat.Informational, container.DistinguishedName, domainContainer.DistinguishedName );
						ADContainerChange.RegisterChange( container.ContainerID, container.ParentID, domainContainer.Name, container.DistinguishedName, domainContainer.DistinguishedName );
					}
				}

				if( domainContainer.Children != null && domainContainer.Children.Count > 0 ) {
					foreach( var sourceChild in domainContainer.Children ) {
						var child = (activedirectory.Containers.DomainContainer) sourceChild;

						// Checked before each child, so cancellation stops the walk between
						// siblings and unwinds the whole recursion.
						if( cancellationToken.IsCancellationRequested ) {
							throw new OperationCanceledException();
						}
						// The first failing child ends the walk with false, leaving later siblings
						// unvisited, and UpdateStructure then skips the merge and sweep.
						if( !doUpdateStructure( child, container.ContainerID, cancellationToken ) ) {
							return false;
						}
					}
				}
				return true;
			} catch( OperationCanceledException ) {
				// Rethrown so that the cancel reaches UpdateStructure's handler instead of being
				// logged as a failure below.
				throw;
			} catch( Exception ex ) {
				Log.WriteException( "Exception updating Active Directory structure.", ex );
				return false;
			}
		}
	}
}
