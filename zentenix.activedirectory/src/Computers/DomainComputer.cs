/*
 * Represents one directory computer object and provides static operations that find computers,
 * read their LAPS and BitLocker data, expire LAPS passwords and run reports. Many lookups follow
 * one path: GetBase picks a priority-one query backend from the configuration flags, and the call
 * runs. Any exception is logged and treated as a miss, and on a miss GetBase picks a priority-two
 * backend for one more try. Password expiry and description saves bypass the backends and send
 * LDAP modify requests directly. Cache, report and existence queries always use the
 * DirectorySearcher backend, with no fallback.
 */
#nullable enable

namespace zentenix.activedirectory.Computers
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.DirectoryServices.Protocols;
  using System.Linq;
  using zentenix.activedirectory.Containers;
  using zentenix.activedirectory.Connections;
  using zentenix.log;

  /// <summary>
  /// Class DomainComputer.
  /// Implements the <see cref="IDomainObject" />.
  /// </summary>
  /// <seealso cref="IDomainObject" />
  public class DomainComputer : IDomainObject
  {

    /// <summary>
    /// The maximum parallelism (for UI queries)
    /// </summary>
    public const int MAX_PARALLELISM = 4;

    /// <summary>
    /// Gets or sets the GUID.
    /// </summary>
    /// <value>The GUID.</value>
    public string? GUID { get; set; }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    /// <value>The name.</value>
    public string? Name { get; set; }

    /// <summary>
    /// Gets or sets the Description.
    /// </summary>
    /// <value>The Description.</value>
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets the distinguished name.
    /// </summary>
    /// <value>The distinguished name.</value>
    public string? DistinguishedName { get; set; }

    /// <summary>
    /// Gets or sets the DNS hostname.
    /// </summary>
    /// <value>The DNS hostname.</value>
    public string? DNSHostName { get; set; }

    /// <summary>
    /// Gets or sets the last logoff.
    /// </summary>
    /// <value>The last logoff.</value>
    public DateTime? LastLogoff { get; set; }

    /// <summary>
    /// Gets or sets the last logon.
    /// </summary>
    /// <value>The last logon.</value>
    public DateTime? LastLogon { get; set; }

    /// <summary>
    /// Gets or sets the logon count.
    /// </summary>
    /// <value>The logon count.</value>
    public int LogonCount { get; set; }

    /// <summary>
    /// Gets or sets the location.
    /// </summary>
    /// <value>The location.</value>
    public string? Location { get; set; }

    /// <summary>
    /// Gets or sets the name of the account managed by.
    /// </summary>
    /// <value>The name of the account managed by.</value>
    public string? ManagedBy { get; set; }

    /// <summary>
    /// Gets or sets the operating system.
    /// </summary>
    /// <value>The operating system.</value>
    public string? OperatingSystem { get; set; }

    /// <summary>
    /// Gets or sets the operating system version.
    /// </summary>
    /// <value>The operating system version.</value>
    public string? OperatingSystemVersion { get; set; }

    /// <summary>
    /// Gets or sets the service principal names.
    /// </summary>
    /// <value>The service principal names.</value>
    public string[]? ServicePrincipalNames { get; set; }

    /// <summary>
    /// Gets or sets the when created.
    /// </summary>
    /// <value>The when created.</value>
    public DateTime? WhenCreated { get; set; }

    /// <summary>
    /// Gets or sets the when changed.
    /// </summary>
    /// <value>The when changed.</value>
    public DateTime? WhenChanged { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether [password set].
    /// </summary>
    /// <value><c>true</c> if [password set]; otherwise, <c>false</c>.</value>
    public bool PasswordSet { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether [password expired].
    /// </summary>
    /// <value><c>true</c> if [password expired]; otherwise, <c>false</c>.</value>
    public bool PasswordExpired { get; set; }

    /// <summary>
    /// Gets or sets the password expiry date.
    /// </summary>
    /// <value>The password expiry date.</value>
    public DateTime? PasswordExpiryDate { get; set; }

    /// <summary>
    /// Gets or sets the container.
    /// </summary>
    /// <value>The container.</value>
    public DomainContainer? Container { get; set; }

    /// <summary>
    /// Gets or sets the additional properties.
    /// </summary>
    /// <value>The additional properties.</value>
    public Dictionary<string, string>? AdditionalProperties { get; set; }

    /// <summary>
    /// Gets the computer objects hash code.
    /// </summary>
    /// <returns>System.Int32.</returns>
    public override int GetHashCode()
    {
      // The GUID is hashed ignoring case to match Equals, so GUID strings that differ only in
      // letter case hash alike. A null GUID hashes to 0.
      return this.GUID == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(this.GUID);
    }

    /// <summary>
    /// Determines whether the specified object is equal to this instance.
    /// </summary>
    /// <param name="obj">The object.</param>
    /// <returns><c>true</c> if the specified object is equal to this instance; otherwise, <c>false</c>.</returns>
    public override bool Equals(object? obj)
    {
      if (obj == null)
      {
        return false;
      }

      var o = obj as DomainComputer;
      if (o == null)
      {
        return false;
      }

      // Equality depends on the GUID alone, compared ordinally and ignoring case. Names and all
      // other fields are ignored, and two computers that both have a null GUID compare equal.
      return string.Equals(GUID, o.GUID, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets the computer classes.
    /// </summary>
    /// <returns>DomainComputerQueryBase, or null if no query method is defined.</returns>
    internal static DomainComputerQueryBase? GetBase(DomainQueryConfig config, bool priorityOne = true)
    {
      // Priority one and priority two read separate flag sets, so a config can name a different
      // backend for the fallback retry than for the first attempt.
      if (priorityOne)
      {
        // Flags are tested bit by bit in the order LDAP, DirectorySearcher, Principals, and the
        // first one set wins. With both P1LDAP and P1DirectorySearcher set, the LDAP backend is
        // returned and the other flag has no effect.
        if ((config.Flags & DomainFlags.P1LDAP) == DomainFlags.P1LDAP)
        {
          return new DomainComputerQueryLDAP();
        }
        else
        {
          if ((config.Flags & DomainFlags.P1DirectorySearcher) == DomainFlags.P1DirectorySearcher)
          {
            return new DomainComputerQueryDirectorySearcher();
          }
          else
          {
            // P1Principals on its own still yields the LDAP backend rather than null, so queries
            // keep running for configs that set only this flag.
            if ((config.Flags & DomainFlags.P1Principals) == DomainFlags.P1Principals)
            {
              // for creating new computers with account manager class
              return new DomainComputerQueryLDAP();
            }
            else
            {
              // Returning null here makes every wrapper below return its empty or false result at
              // once. The priority-two flags are never consulted in that case.
              Log.Write("Computer operation cannot begin as no priority one directory query method defined.", LogCat.Critical);
              return null;
            }
          }
        }
      }
      else
      {
        // Each call builds a new backend instance. If P1 and P2 name the same backend, for example
        // P1LDAP with P2LDAP, the fallback repeats the same kind of query.
        if ((config.Flags & DomainFlags.P2LDAP) == DomainFlags.P2LDAP)
        {
          Log.Write("Fallback computer operation P2 using LDAP.", LogCat.Information);
          return new DomainComputerQueryLDAP();
        }
        else
        {
          if ((config.Flags & DomainFlags.P2DirectorySearcher) == DomainFlags.P2DirectorySearcher)
          {
            Log.Write("Fallback computer operation P2 using Directory Searcher.", LogCat.Information);
            return new DomainComputerQueryDirectorySearcher();
          }
          else
          {
            // P2Principals returns null just as having no P2 flag does, but without the warning,
            // so callers skip the retry silently.
            if ((config.Flags & DomainFlags.P2Principals) == DomainFlags.P2Principals)
            {
              return null; // for creating new computers with account manager class
            }
            else
            {
              Log.Write("Fallback computer cannot failover as no priority 2 method specified.", LogCat.Warning);
              return null;
            }
          }
        }
      }
    }

    /// <summary>
    /// Gets the computers for container by path.
    /// </summary>
    /// <param name="distinguishedName">The distinguished name.</param>
    /// <param name="start">The start.</param>
    /// <param name="limit">The limit.</param>
    /// <param name="config">The configuration.</param>
    /// <param name="approximateTotal">The approximate total.</param>
    /// <returns>List&lt;DomainComputer&gt;.</returns>
    public static IReadOnlyList<DomainComputer> GetComputersForContainerByPath(string distinguishedName, int start, int limit, DomainQueryConfig config, out int approximateTotal)
    {
      // approximateTotal is zeroed first so it has a defined value on the early return when no
      // backend exists.
      Log.Write("GetComputersForContainerByPath({0}, {1}, {2}, {3});", LogCat.Trace, distinguishedName, start, limit, config);
      approximateTotal = 0;

      // A new backend object per call means no query state carries over between calls.
      DomainComputerQueryBase? queryBase = GetBase(config, true);
      if (queryBase == null)
      {
        // Without a priority-one backend the method gives up here, and the fallback is never
        // tried.
        return new List<DomainComputer>();
      }

      IReadOnlyList<DomainComputer>? results = null;

      try
      {
        // Only the timing differs between the two branches; the query and its out value are the
        // same either way.
        if (config.MeasurePerformance)
        {
          var stopWatch = new Stopwatch();
          stopWatch.Start();
          // start and limit are passed through unchanged, and this method applies no paging of its
          // own.
          results = queryBase.GetComputersForContainerByPath(distinguishedName, start, limit, config, out approximateTotal);
          stopWatch.Stop();
          Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
        }
        else
        {
          results = queryBase.GetComputersForContainerByPath(distinguishedName, start, limit, config, out approximateTotal);
        }
      }
      catch (Exception ex)
      {
        // The exception is swallowed and results stays null, which the check below treats as a
        // miss, so the fallback runs.
        Log.WriteException("Exception in GetComputersForContainerByPath using primary method.", ex);
      }

      // An empty list also counts as a miss, so a primary backend that returns zero rows without
      // error still leads to the fallback query.
      if (results != null && results.Count > 0)
      {
        Log.Write("Found {0} computers.", LogCat.Information, results.Count);

        return results;
      }

      // Both attempts write the same out parameter, so approximateTotal holds the fallback's count
      // whenever the fallback runs.
      queryBase = GetBase(config, false);
      if (queryBase != null)
      {
        try
        {
          if (config.MeasurePerformance)
          {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            results = queryBase.GetComputersForContainerByPath(distinguishedName, start, limit, config, out approximateTotal);
            stopWatch.Stop();
            Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
          }
          else
          {
            results = queryBase.GetComputersForContainerByPath(distinguishedName, start, limit, config, out approximateTotal);
          }
        }
        catch (Exception ex)
        {
          Log.WriteException("Exception in GetComputersForContainerByPath using backup method.", ex);
        }

        // The fallback outcome is only logged here; the list is returned either way.
        if (results != null && results.Count > 0)
        {
          Log.Write("Found {0} computers.", LogCat.Information, results.Count);
        }
        else
        {
          Log.Write("Computers not found using fallback method.", LogCat.Information);
        }

        // Once a fallback method exists, its result is returned even when empty. The caller gets
        // the fallback's list, or a fresh empty one when the fallback produced none.
        return results ?? new List<DomainComputer>();
      }

      // Reached only when the primary found nothing and no priority-two backend is configured.
      // approximateTotal keeps 0 or whatever the primary call assigned.
      return new List<DomainComputer>();
    }

    /// <summary>
    /// Gets the computer details by GUID
    /// </summary>
    /// <param name="computerGUID">The computer g u i d.</param>
    /// <param name="containerDN">The container distinguished name.</param>
    /// <param name="computerName">The name of the computer.</param>
    /// <param name="computerDistinguishedName">The DN of the computer.</param>
    /// <param name="config">DomainQueryConfig).</param>
    /// <returns>Boolean indicating if search was successful.</returns>
    public static bool GetComputerDetailsByGUID(string computerGUID, string containerDN, out string? computerName, out string? computerDistinguishedName, DomainQueryConfig config)
    {
      Log.Write("GetComputerDetailsByGUID({0}, {1}, {2});", LogCat.Trace, computerGUID, containerDN, config);
      computerName = null;
      // Both out values are nulled before any query, so the early return with no backend still
      // hands back defined, empty outputs.
      computerDistinguishedName = null;

      DomainComputerQueryBase? queryBase = GetBase(config, true);
      if (queryBase == null)
      {
        return false;
      }

      bool success = false;

      try
      {
        if (config.MeasurePerformance)
        {
          var stopWatch = new Stopwatch();
          stopWatch.Start();
          // The stopwatch measures only the backend call.
          success = queryBase.GetComputerDetailsByGUID(computerGUID, containerDN, out computerName, out computerDistinguishedName, config);
          stopWatch.Stop();
          Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
        }
        else
        {
          success = queryBase.GetComputerDetailsByGUID(computerGUID, containerDN, out computerName, out computerDistinguishedName, config);
        }
      }
      catch (Exception ex)
      {
        Log.WriteException("Exception in GetComputerDetailsByGUID using primary method.", ex);
      }

      // The flag is false both when the backend reports not found and when it threw, and either
      // case falls through to the fallback.
      if (success)
      {
        Log.Write("Found computer {0}", LogCat.Information, computerDistinguishedName);

        return true;
      }

      queryBase = GetBase(config, false);
      // The fallback runs only when a priority-two flag maps to a backend. P2Principals, or no P2
      // flag at all, ends here with false.
      if (queryBase != null)
      {
        try
        {
          if (config.MeasurePerformance)
          {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // On a normal return, the fallback overwrites both out values from the primary
            // attempt.
            success = queryBase.GetComputerDetailsByGUID(computerGUID, containerDN, out computerName, out computerDistinguishedName, config);
            stopWatch.Stop();
            Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
          }
          else
          {
            success = queryBase.GetComputerDetailsByGUID(computerGUID, containerDN, out computerName, out computerDistinguishedName, config);
          }
        }
        catch (Exception ex)
        {
          Log.WriteException("Exception in GetComputerDetailsByGUID using backup method.", ex);
        }

        if (success)
        {
          Log.Write("Found computers {0}", LogCat.Information, computerDistinguishedName);
          return true;
        }
        else
        {
          Log.Write("Computer not found using fallback method.", LogCat.Information);

          return false;
        }
      }

      // With no priority-two backend, the out values keep whatever the primary attempt left in
      // them.
      return false;
    }

    /// <summary>
    /// Gets the computer details by DN.
    /// </summary>
    /// <param name="computerDN">The computer distinguished name.</param>
    /// <param name="computerName">The computer name (out).</param>
    /// <param name="computerGuid">The computer guid (out).</param>
    /// <param name="containerDistinguishedName">The container distinguished name (out).</param>
    /// <param name="config">The domain query configuration.</param>
    /// <returns><c>true</c> if the computer was found, <c>false</c> otherwise.</returns>
    public static bool GetComputerDetailsByDistinguishedName(string computerDN, out string? computerName, out string? computerGuid, out string? containerDistinguishedName, DomainQueryConfig config)
    {
      Log.Write("GetComputerDetailsByDistinguishedName({0}, {1}, {2});", LogCat.Trace, computerDN, config);
      computerName = null;
      computerGuid = null;
      // The name, GUID and container DN are all outputs here. They start null, so failure paths
      // return them unset.
      containerDistinguishedName = null;

      DomainComputerQueryBase? queryBase = GetBase(config, true);
      if (queryBase == null)
      {
        return false;
      }

      bool success = false;

      try
      {
        if (config.MeasurePerformance)
        {
          var stopWatch = new Stopwatch();
          stopWatch.Start();
          success = queryBase.GetComputerDetailsByDistinguishedName(computerDN, out computerName, out computerGuid, out containerDistinguishedName, config);
          stopWatch.Stop();
          Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
        }
        else
        {
          success = queryBase.GetComputerDetailsByDistinguishedName(computerDN, out computerName, out computerGuid, out containerDistinguishedName, config);
        }
      }
      catch (Exception ex)
      {
        Log.WriteException("Exception in GetComputerDetailsByDistinguishedName using primary method.", ex);
      }

      // A successful primary result is returned with its out values as they are, and the fallback
      // is not tried.
      if (success)
      {
        Log.Write("Found computer {0} in container {1}", LogCat.Information, computerName, containerDistinguishedName);

        return true;
      }

      queryBase = GetBase(config, false);
      if (queryBase != null)
      {
        try
        {
          if (config.MeasurePerformance)
          {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            success = queryBase.GetComputerDetailsByDistinguishedName(computerDN, out computerName, out computerGuid, out containerDistinguishedName, config);
            stopWatch.Stop();
            Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
          }
          else
          {
            success = queryBase.GetComputerDetailsByDistinguishedName(computerDN, out computerName, out computerGuid, out containerDistinguishedName, config);
          }
        }
        catch (Exception ex)
        {
          Log.WriteException("Exception in GetComputerDetailsByDistinguishedName using backup method.", ex);
        }

        if (success)
        {
          Log.Write("Found computer {0} in container {1}", LogCat.Information, computerName, containerDistinguishedName);

          return true;
        }
        else
        {
          Log.Write("Computer not found using fallback method.", LogCat.Information);

          return false;
        }
      }

      return false;
    }

    /// <summary>
    /// Gets the full computer information (really only intended for bitlocker recovery keys at this point).
    /// </summary>
    /// <param name="computerGUID">The computer g u i d.</param>
    /// <param name="containerDN">The container distinguished name.</param>
    /// <param name="config">The configuration.</param>
    /// <returns>DomainComputer.</returns>
    public static DomainComputer? GetComputerFullDetailsByGUID(string computerGUID, string containerDN, DomainQueryConfig config)
    {
      Log.Write("GetComputerFullDetailsByGUID({0}, {1}, {2});", LogCat.Trace, computerGUID, containerDN, config);

      DomainComputerQueryBase? queryBase = GetBase(config, true);
      if (queryBase == null)
      {
        return null;
      }

      DomainComputer? result = null;

      try
      {
        if (config.MeasurePerformance)
        {
          var stopWatch = new Stopwatch();
          stopWatch.Start();
          result = queryBase.GetComputerFullDetailsByGUID(computerGUID, containerDN, config);
          stopWatch.Stop();
          Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
        }
        else
        {
          result = queryBase.GetComputerFullDetailsByGUID(computerGUID, containerDN, config);
        }
      }
      catch (Exception ex)
      {
        Log.WriteException("Exception in GetComputerFullDetailsByGUID using primary method.", ex);
      }

      // Success is judged by a non-null computer. A null result or an exception leads to the
      // fallback.
      if (result != null)
      {
        Log.Write("Found computer {0}", LogCat.Information, result.DistinguishedName);

        return result;
      }

      queryBase = GetBase(config, false);
      if (queryBase != null)
      {
        try
        {
          if (config.MeasurePerformance)
          {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            result = queryBase.GetComputerFullDetailsByGUID(computerGUID, containerDN, config);
            stopWatch.Stop();
            Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
          }
          else
          {
            result = queryBase.GetComputerFullDetailsByGUID(computerGUID, containerDN, config);
          }
        }
        catch (Exception ex)
        {
          Log.WriteException("Exception in GetComputerFullDetailsByGUID using backup method.", ex);
        }

        if (result != null)
        {
          Log.Write("Found computer {0}", LogCat.Information, result.DistinguishedName);
        }
        else
        {
          Log.Write("Computer not found using fallback method.", LogCat.Information);
        }

        // The fallback's result is returned even when it is null, so callers need a null check.
        return result;
      }

      return null;
    }

    /// <summary>
    /// Gets the computer distinguished name by path.
    /// </summary>
    /// <param name="computerGuid">The computer unique identifier.</param>
    /// <param name="containerDN">The container distinguished name.</param>
    /// <param name="distinguishedName">The computer distinguished name (out).</param>
    /// <param name="config">The configuration.</param>
    /// <returns><c>true</c> if the computer was found, <c>false</c> otherwise.</returns>
    public static bool GetComputerDistinguishedNameByPath(string computerGuid, string containerDN, out string? distinguishedName, DomainQueryConfig config)
    {
      Log.Write("GetComputerDistinguishedNameByPath({0}, {1}, {2});", LogCat.Trace, computerGuid, containerDN, config);
      distinguishedName = null;

      DomainComputerQueryBase? queryBase = GetBase(config, true);
      if (queryBase == null)
      {
        return false;
      }

      bool result = false;

      try
      {
        if (config.MeasurePerformance)
        {
          var stopWatch = new Stopwatch();
          stopWatch.Start();
          // Only a true result counts. distinguishedName is whatever the backend wrote and can be
          // null on failure.
          result = queryBase.GetComputerDistinguishedNameByPath(computerGuid, containerDN, out distinguishedName, config);
          stopWatch.Stop();
          Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
        }
        else
        {
          result = queryBase.GetComputerDistinguishedNameByPath(computerGuid, containerDN, out distinguishedName, config);
        }
      }
      catch (Exception ex)
      {
        Log.WriteException("Exception in GetComputerDistinguishedNameByPath using primary method.", ex);
      }

      // Unlike the other lookups, a successful DN resolution returns without an information log.
      if (result)
      {
        return true;
      }

      queryBase = GetBase(config, false);
      if (queryBase != null)
      {
        try
        {
          if (config.MeasurePerformance)
          {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            result = queryBase.GetComputerDistinguishedNameByPath(computerGuid, containerDN, out distinguishedName, config);
            stopWatch.Stop();
            Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
          }
          else
          {
            result = queryBase.GetComputerDistinguishedNameByPath(computerGuid, containerDN, out distinguishedName, config);
          }
        }
        catch (Exception ex)
        {
          Log.WriteException("Exception in GetComputerDistinguishedNameByPath using backup method.", ex);
        }

        if (result == true)
        {
          return true;
        }
        else
        {
          Log.Write("Computer not found using fallback method.", LogCat.Information);
          return false;
        }
      }
      return false;
    }

    /// <summary>
    /// Gets the computer bitlocker recovery key by path.
    /// </summary>
    /// <param name="computerGuid">The computer unique identifier.</param>
    /// <param name="containerDN">The container distinguished name.</param>
    /// <param name="recoveryKey">The bitlocker recovery key (out).</param>
    /// <param name="config">The domain query configuration.</param>
    /// <returns><c>true</c> if successful, <c>false</c> otherwise.</returns>
    [Obsolete("No longer required")]
    public static bool GetComputerBitlockerRecoveryKeyByPath(string computerGuid, string containerDN, out string? recoveryKey, DomainQueryConfig config)
    {
      // Marked obsolete, so callers get a compiler warning. It still follows the
      // primary-then-fallback path and returns a single recovery key through its out value.
      Log.Write("GetComputerBitlockerRecoveryKeyByPath({0}, {1}, {2});", LogCat.Trace, computerGuid, containerDN, config);
      recoveryKey = null;

      DomainComputerQueryBase? queryBase = GetBase(config, true);
      if (queryBase == null)
      {
        return false;
      }

      bool result = false;

      try
      {
        if (config.MeasurePerformance)
        {
          var stopWatch = new Stopwatch();
          stopWatch.Start();
          result = queryBase.GetComputerBitlockerRecoveryKeyByPath(computerGuid, containerDN, out recoveryKey, config);
          stopWatch.Stop();
          Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
        }
        else
        {
          result = queryBase.GetComputerBitlockerRecoveryKeyByPath(computerGuid, containerDN, out recoveryKey, config);
        }
      }
      catch (Exception ex)
      {
        Log.WriteException("Exception in GetComputerBitlockerRecoveryKeyByPath using primary method.", ex);
      }

      // A true result returns at once, with recoveryKey holding what the primary backend wrote.
      if (result)
      {
        return true;
      }

      queryBase = GetBase(config, false);
      if (queryBase != null)
      {
        try
        {
          if (config.MeasurePerformance)
          {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            result = queryBase.GetComputerBitlockerRecoveryKeyByPath(computerGuid, containerDN, out recoveryKey, config);
            stopWatch.Stop();
            Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
          }
          else
          {
            result = queryBase.GetComputerBitlockerRecoveryKeyByPath(computerGuid, containerDN, out recoveryKey, config);
          }
        }
        catch (Exception ex)
        {
          Log.WriteException("Exception in GetComputerBitlockerRecoveryKeyByPath using backup method.", ex);
        }

        if (result == true)
        {
          return true;
        }
        else
        {
          Log.Write("Computer not found using fallback method.", LogCat.Information);
          return false;
        }
      }
      return false;
    }

    /// <summary>
    /// Gets the computer bitlocker recovery keys by path.
    /// </summary>
    /// <param name="computerGuid">The computer unique identifier.</param>
    /// <param name="containerDN">The container distinguished name.</param>
    /// <param name="maxResults">The maximum number of results to return</param>
    /// <param name="config">The domain query configuration.</param>
    /// <returns>The bitlocker recovery information, or null if not found.</returns>
    public static BitlockerRecoveryInformation? GetComputerBitlockerRecoveryInformationByPath(string computerGuid, string containerDN, int maxResults, DomainQueryConfig config)
    {
      Log.Write("GetComputerBitlockerRecoveryKeyByPath({0}, {1}, {2});", LogCat.Trace, computerGuid, containerDN, config);

      DomainComputerQueryBase? queryBase = GetBase(config, true);
      if (queryBase == null)
      {
        return null;
      }

      BitlockerRecoveryInformation? result = null;

      try
      {
        if (config.MeasurePerformance)
        {
          var stopWatch = new Stopwatch();
          stopWatch.Start();
          // maxResults is passed through unchanged, and this method never trims the returned
          // collection itself.
          result = queryBase.GetComputerBitlockerRecoveryInformationByPath(computerGuid, containerDN, maxResults, config);
          stopWatch.Stop();
          Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
        }
        else
        {
          result = queryBase.GetComputerBitlockerRecoveryInformationByPath(computerGuid, containerDN, maxResults, config);
        }
      }
      catch (Exception ex)
      {
        Log.WriteException("Exception in GetComputerBitlockerRecoveryInformationByPath using primary method.", ex);
      }

      // Any non-null collection counts as found, even an empty one, so an empty primary result is
      // returned without trying the fallback. Only null or an exception triggers priority two.
      if (result != null)
      {
        return result;
      }

      queryBase = GetBase(config, false);
      if (queryBase != null)
      {
        try
        {
          if (config.MeasurePerformance)
          {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            result = queryBase.GetComputerBitlockerRecoveryInformationByPath(computerGuid, containerDN, maxResults, config);
            stopWatch.Stop();
            Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
          }
          else
          {
            result = queryBase.GetComputerBitlockerRecoveryInformationByPath(computerGuid, containerDN, maxResults, config);
          }
        }
        catch (Exception ex)
        {
          Log.WriteException("Exception in GetComputerBitlockerRecoveryKeyByPath using backup method.", ex);
        }

        if (result != null)
        {
          return result;
        }
        else
        {
          Log.Write("Computer not found using fallback method.", LogCat.Information);
          return null;
        }
      }
      return null;
    }

    /// <summary>
    /// Gets the computer LAPS password and expiry by path (LDAP method).
    /// </summary>
    /// <param name="computerGuid">The computer guid.</param>
    /// <param name="containerDN">The container distinguished name.</param>
    /// <param name="hostname">The hostname (out).</param>
    /// <param name="accountName">The local account name (out).</param>
    /// <param name="lapsPassword">The LAPS password (out).</param>
    /// <param name="expiry">The expiry date of the password (out).</param>
    /// <param name="config">The configuration</param>
    /// <returns>Boolean indicating success or failure.</returns>
    public static bool GetComputerLAPSPasswordAndExpiryByPath(string computerGuid, string containerDN, out string? hostname, out string? accountName, out string? lapsPassword, out DateTime expiry, DomainQueryConfig config)
    {
      // This overload forwards to the full version and discards which attribute the password came
      // from.
      PasswordSource source = PasswordSource.NotApplicable;

      return (GetComputerLAPSPasswordAndExpiryByPath(computerGuid, containerDN, out hostname, out accountName, out lapsPassword, out expiry, out source, config));
    }

    /// <summary>
    /// Gets the computer LAPS password and expiry by path (LDAP method).
    /// </summary>
    /// <param name="computerGuid">The computer guid.</param>
    /// <param name="containerDN">The container distinguished name.</param>
    /// <param name="hostname">The hostname (out).</param>
    /// <param name="accountName">The local account name (out).</param>
    /// <param name="lapsPassword">The LAPS password (out).</param>
    /// <param name="expiry">The expiry date of the password (out).</param>
    /// <param name="source">Source of password (legacy or LAPS native) (out).</param>
    /// <param name="config">The configuration</param>
    /// <returns>Boolean indicating success or failure.</returns>
    public static bool GetComputerLAPSPasswordAndExpiryByPath(string computerGuid, string containerDN, out string? hostname, out string? accountName, out string? lapsPassword, out DateTime expiry, out PasswordSource source, DomainQueryConfig config)
    {
      Log.Write("GetComputerLAPSPasswordAndExpiryByPath({0}, {1}, {2});", LogCat.Trace, computerGuid, containerDN, config);
      hostname = null;
      accountName = null;
      lapsPassword = null;
      // On failure, expiry stays DateTime.MinValue and source stays NotApplicable. These are the
      // values callers can test, since expiry is not nullable.
      expiry = DateTime.MinValue;
      source = PasswordSource.NotApplicable;

      DomainComputerQueryBase? queryBase = GetBase(config, true);
      if (queryBase == null)
      {
        return false;
      }

      bool result = false;

      try
      {
        if (config.MeasurePerformance)
        {
          var stopWatch = new Stopwatch();
          stopWatch.Start();
          // Hostname, account name, password, expiry and source all come from a single backend
          // call.
          result = queryBase.GetComputerLAPSPasswordAndExpiryByPath(computerGuid, containerDN, out hostname, out accountName, out lapsPassword, out expiry, out source, config);
          stopWatch.Stop();
          Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
        }
        else
        {
          result = queryBase.GetComputerLAPSPasswordAndExpiryByPath(computerGuid, containerDN, out hostname, out accountName, out lapsPassword, out expiry, out source, config);
        }
      }
      catch (Exception ex)
      {
        Log.WriteException("Exception in GetComputerLAPSPasswordAndExpiryByPathLDAP using primary method.", ex);
      }

      // Success logs only the hostname out value.
      if (result == true)
      {
        Log.Write("Found computer {0}", LogCat.Information, hostname);

        return true;
      }

      queryBase = GetBase(config, false);
      if (queryBase != null)
      {
        try
        {
          if (config.MeasurePerformance)
          {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // On a normal return, the fallback overwrites all five out values.
            result = queryBase.GetComputerLAPSPasswordAndExpiryByPath(computerGuid, containerDN, out hostname, out accountName, out lapsPassword, out expiry, out source, config);
            stopWatch.Stop();
            Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
          }
          else
          {
            result = queryBase.GetComputerLAPSPasswordAndExpiryByPath(computerGuid, containerDN, out hostname, out accountName, out lapsPassword, out expiry, out source, config);
          }
        }
        catch (Exception ex)
        {
          Log.WriteException("Exception in GetComputerLAPSPasswordAndExpiryByPathLDAP using backup method.", ex);
        }

        if (result == true)
        {
          Log.Write("Found computer {0}", LogCat.Information, hostname);

          return true;
        }
        else
        {
          Log.Write("Computer not found using fallback method.", LogCat.Information);
          return false;
        }

      }
      return false;

    }

    /// <summary>
    /// Expires the computer password.
    /// </summary>
    /// <param name="computerDN">The computer distinguished name.</param>
    /// <param name="expireAfterMins">Minutes from now after which the password expires.</param>
    /// <param name="config">The domain query configuration.</param>
    /// <returns><c>true</c> if the password was expired, <c>false</c> otherwise.</returns>
    public static bool ExpireComputerPassword(string computerDN, int expireAfterMins, DomainQueryConfig config)
    {
      // A blank DN is rejected before any time is computed. The DateTime overload checks again for
      // callers that call it directly.
      if (string.IsNullOrWhiteSpace(computerDN))
      {
        return false;
      }

      DateTime dt = DateTime.UtcNow;

      // The expiry is an absolute UTC time. With expireAfterMins = 30 at 10:00 UTC the target is
      // 10:30 UTC; 0 means now, and a negative value gives a time in the past.
      dt = dt.AddMinutes(expireAfterMins);

      return ExpireComputerPassword(computerDN, dt, config);
    }

    /// <summary>
    /// Expires the computer password.
    /// </summary>
    /// <param name="computerDN">The computer distinguished name.</param>
    /// <param name="expireAtDateTime">Expire At Datetime.</param>
    /// <param name="config">The domain query configuration.</param>
    /// <returns><c>true</c> if the password was expired, <c>false</c> otherwise.</returns>
    public static bool ExpireComputerPassword(string computerDN, DateTime expireAtDateTime, DomainQueryConfig config)
    {
      Log.Write("ExpireComputerPassword({0}, {1}, {2});", LogCat.Trace, computerDN, expireAtDateTime.ToString("yyyy/MM/dd HH:mm"), config);

      if (string.IsNullOrWhiteSpace(computerDN))
      {
        return false;
      }

      bool legacyResult = false;
      bool lapsResult = false;

      // Both writes always run, legacy first, with no short-circuit between them. The result is
      // true if either attribute was updated, so a directory holding only one of the two LAPS
      // schemas still reports success.
      legacyResult = ExpireComputerPasswordLegacy(computerDN, expireAtDateTime, config);
      lapsResult = ExpireComputerPasswordWinLAPS(computerDN, expireAtDateTime, config);

      return legacyResult || lapsResult;
    }

    /// <summary>
    /// Expire computer password.
    /// </summary>
    /// <param name="computerDN">The computer DN.</param>
    /// <param name="expireAtDateTime">Expire at datetime.</param>
    /// <param name="config">The domain query config.</param>
    /// <param name="serverOverride">The server override (for referrals).</param>
    /// <param name="portOverride">Port override (for referrals).</param>
    /// <returns>Boolean indicating if computer password was expired.</returns>
    private static bool ExpireComputerPasswordLegacy(string computerDN, DateTime expireAtDateTime, DomainQueryConfig config, string? serverOverride = null, int portOverride = -1)
    {
      // Every failure, including a thrown exception, becomes false, and nothing propagates to the
      // caller.
      try
      {
        // The stopwatch exists only when timing is on. It is stopped and logged only on the
        // success path, because every failure branch returns earlier.
        Stopwatch? stopWatch = null;

        if (config.MeasurePerformance)
        {
          stopWatch = new Stopwatch();
          stopWatch.Start();
        }

        // This connection stays open for the whole request, including any referral retry, which
        // opens a second connection of its own inside this using block.
        using (var ldap = new LDAP(config))
        {
          // A server override is set only on referral retries. A positive port selects host and
          // port; otherwise the server string is used alone, as it is for path or URI referrals,
          // which pass no port.
          if (!string.IsNullOrWhiteSpace(serverOverride))
          {
            if (portOverride > 0)
              ldap.SetServer(serverOverride, portOverride);
            else
              ldap.SetServer(serverOverride);
          }

          // A failed connect logs only at trace level and returns false, and the combined result
          // then depends on the Windows LAPS write alone.
          if (!ldap.Connect())
          {
            Log.Write("Failed to connect to LDAP for password reset operation.", LogCat.Trace);
            return false;
          }

          // The modify targets the computer object by its DN and touches no attribute other than
          // the expiry.
          ModifyRequest request = new ModifyRequest
          {
            DistinguishedName = computerDN,
          };
          // Replace leaves the attribute with exactly this one value, whether or not it had one
          // before.
          DirectoryAttributeModification attr = new()
          {
            Name = "ms-Mcs-AdmPwdExpirationTime",
            Operation = DirectoryAttributeOperation.Replace
          };
          // The expiry is written as a Windows file time in plain invariant digits. For example,
          // 1601-01-02 00:00 UTC becomes 864000000000, one day of 100-nanosecond ticks.
          attr.Add(expireAtDateTime.ToFileTime().ToString("D", System.Globalization.NumberFormatInfo.InvariantInfo));
          request.Modifications.Add(attr);
          DirectoryResponse response = ldap.SendRequest(request);

          // A non-success code ends in false unless a referral retry below returns first.
          if (response.ResultCode != ResultCode.Success)
          {
            Log.Write("Expire password result code: {0} - {1}.", LogCat.Error, response.ResultCode.ToString(), response.ErrorMessage ?? "No Error");

            // Every listed referral is logged in detail at trace level before any retry is
            // considered.
            if (response.ResultCode == ResultCode.Referral)
            {
              Log.Write("Referral (V1) Information:", LogCat.Trace);

              // With no referral entries there is nothing to chase, and the method falls through
              // to false.
              if ((response.Referral != null) && response.Referral.Length > 0)
              {
                for (int cnt = 0; cnt < response.Referral.Length; cnt++)
                {
                  Log.Write("  Referral {0}:", LogCat.Trace, cnt);
                  Log.Write("    Referral Path: {0}", LogCat.Trace, response.Referral[cnt].AbsolutePath ?? "Empty");
                  Log.Write("    Referral Uri: {0}", LogCat.Trace, response.Referral[cnt].AbsoluteUri ?? "Empty");
                  Log.Write("    Referral Authority: {0}", LogCat.Trace, response.Referral[cnt].Authority ?? "Empty");
                  Log.Write("    Referral Host: {0}", LogCat.Trace, response.Referral[cnt].Host ?? "Empty");
                  Log.Write("    Referral Port: {0}", LogCat.Trace, response.Referral[cnt].Port);
                  Log.Write("    Referral Dns Safe Host: {0}", LogCat.Trace, response.Referral[cnt].DnsSafeHost ?? "Empty");
                  Log.Write("    Referral Is Loopback: {0}", LogCat.Trace, response.Referral[cnt].IsLoopback);
                }

                // if there are referrals, recursefunctions!
                if (string.IsNullOrWhiteSpace(serverOverride))
                {
                  // Retries happen only from the first call, which has no server override yet, so
                  // the chase goes at most one hop deep. Only the first referral is used, trying
                  // host with port, then path, then URI, each only if enabled in config and
                  // non-blank.
                  if (config.ReferralChasingToHost && !string.IsNullOrWhiteSpace(response.Referral[0].Host))
                  {
                    Log.Write("Retrying with first referral option as host.", LogCat.Trace);
                    // The referral's port is passed along and is used only if it is positive.
                    return (ExpireComputerPasswordLegacy(computerDN, expireAtDateTime, config, response.Referral[0].Host, response.Referral[0].Port));
                  }
                  if (config.ReferralChasingToPath && !string.IsNullOrWhiteSpace(response.Referral[0].AbsolutePath))
                  {
                    Log.Write("Retrying with first referral option as path.", LogCat.Trace);
                    // The path form passes the referral's absolute path as the server string, with
                    // no port.
                    return (ExpireComputerPasswordLegacy(computerDN, expireAtDateTime, config, response.Referral[0].AbsolutePath));
                  }
                  if (config.ReferralChasingToUri && !string.IsNullOrWhiteSpace(response.Referral[0].AbsoluteUri))
                  {
                    Log.Write("Retrying with first referral option as uri.", LogCat.Trace);
                    // The URI form passes the whole absolute URI as the server string.
                    return (ExpireComputerPasswordLegacy(computerDN, expireAtDateTime, config, response.Referral[0].AbsoluteUri));
                  }
                }
              }
              else
              {
                Log.Write("  No referral information.", LogCat.Trace);
              }
            }
            else if (response.ResultCode == ResultCode.ReferralV2)
            {
              // ReferralV2 is handled exactly like Referral, with the same one-hop, first-entry
              // retry rules.
              Log.Write("Referral (V2) Information:", LogCat.Trace);

              if ((response.Referral != null) && response.Referral.Length > 0)
              {
                for (int cnt = 0; cnt < response.Referral.Length; cnt++)
                {
                  Log.Write("  Referral {0}:", LogCat.Trace, cnt);
                  Log.Write("    Referral Path: {0}", LogCat.Trace, response.Referral[cnt].AbsolutePath ?? "Empty");
                  Log.Write("    Referral Uri: {0}", LogCat.Trace, response.Referral[cnt].AbsoluteUri ?? "Empty");
                  Log.Write("    Referral Authority: {0}", LogCat.Trace, response.Referral[cnt].Authority ?? "Empty");
                  Log.Write("    Referral Host: {0}", LogCat.Trace, response.Referral[cnt].Host ?? "Empty");
                  Log.Write("    Referral Port: {0}", LogCat.Trace, response.Referral[cnt].Port);
                  Log.Write("    Referral Dns Safe Host: {0}", LogCat.Trace, response.Referral[cnt].DnsSafeHost ?? "Empty");
                  Log.Write("    Referral Is Loopback: {0}", LogCat.Trace, response.Referral[cnt].IsLoopback);
                }

                // if there are referrals, recursefunctions!
                if (string.IsNullOrWhiteSpace(serverOverride))
                {
                  if (config.ReferralChasingToHost && !string.IsNullOrWhiteSpace(response.Referral[0].Host))
                  {
                    Log.Write("Retrying with first referral option as host.", LogCat.Trace);
                    return (ExpireComputerPasswordLegacy(computerDN, expireAtDateTime, config, response.Referral[0].Host, response.Referral[0].Port));
                  }
                  if (config.ReferralChasingToPath && !string.IsNullOrWhiteSpace(response.Referral[0].AbsolutePath))
                  {
                    Log.Write("Retrying with first referral option as path.", LogCat.Trace);
                    return (ExpireComputerPasswordLegacy(computerDN, expireAtDateTime, config, response.Referral[0].AbsolutePath));
                  }
                  if (config.ReferralChasingToUri && !string.IsNullOrWhiteSpace(response.Referral[0].AbsoluteUri))
                  {
                    Log.Write("Retrying with first referral option as uri.", LogCat.Trace);
                    return (ExpireComputerPasswordLegacy(computerDN, expireAtDateTime, config, response.Referral[0].AbsoluteUri));
                  }
                }
              }
              else
              {
                Log.Write("  No referral information.", LogCat.Trace);
              }
            }

            // Reached for non-referral errors, for referrals with no usable entry or with chasing
            // disabled, and for any error on a retry call.
            return false; //can't redirect
          }
        }

        // Timing is logged only when the modify succeeded.
        if (config.MeasurePerformance && stopWatch != null)
        {
          stopWatch.Stop();
          Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
        }

        return true;
      }
      catch (Exception ex)
      {
        // One specific HResult is reported as a likely missing legacy attribute instead of a full
        // exception dump. Every other exception is logged in full.
        if (ex.HResult == -2146233088)
        {
          Log.Write("Error processing reset request - the legacy LAPS attributes (ms-Mcs-ExpirationTime) may not exist.", LogCat.Error);
        }
        else
        {
          Log.WriteException("Exception processing reset request.", ex);
        }
        return false;
      }
    }

    /// <summary>
    /// Expire computer password.
    /// </summary>
    /// <param name="computerDN">The computer DN.</param>
    /// <param name="expireAtDateTime">Expire at datetime.</param>
    /// <param name="config">The domain query config.</param>
    /// <param name="serverOverride">The server override (for referrals).</param>
    /// <param name="portOverride">Port override (for referrals).</param>
    /// <returns>Boolean indicating if computer password was expired.</returns>
    private static bool ExpireComputerPasswordWinLAPS(string computerDN, DateTime expireAtDateTime, DomainQueryConfig config, string? serverOverride = null, int portOverride = -1)
    {
      // Follows the legacy writer step for step but targets msLAPS-PasswordExpirationTime, so the
      // two attributes succeed or fail independently.
      try
      {
        Stopwatch? stopWatch = null;

        if (config.MeasurePerformance)
        {
          stopWatch = new Stopwatch();
          stopWatch.Start();
        }

        using (var ldap = new LDAP(config))
        {
          if (!string.IsNullOrWhiteSpace(serverOverride))
          {
            if (portOverride > 0)
              ldap.SetServer(serverOverride, portOverride);
            else
              ldap.SetServer(serverOverride);
          }

          if (!ldap.Connect())
          {
            Log.Write("Failed to connect to LDAP for password reset operation.", LogCat.Trace);
            return false;
          }

          ModifyRequest request = new ModifyRequest
          {
            DistinguishedName = computerDN,
          };
          // Only the attribute name differs from the legacy write; the value is the same decimal
          // file time.
          DirectoryAttributeModification attr = new()
          {
            Name = "msLAPS-PasswordExpirationTime",
            Operation = DirectoryAttributeOperation.Replace
          };
          attr.Add(expireAtDateTime.ToFileTime().ToString("D", System.Globalization.NumberFormatInfo.InvariantInfo));
          request.Modifications.Add(attr);
          DirectoryResponse response = ldap.SendRequest(request);

          if (response.ResultCode != ResultCode.Success)
          {
            Log.Write("Expire password result code: {0} - {1}.", LogCat.Error, response.ResultCode.ToString(), response.ErrorMessage ?? "No Error");

            if (response.ResultCode == ResultCode.Referral)
            {
              Log.Write("Referral (V1) Information:", LogCat.Trace);

              if ((response.Referral != null) && response.Referral.Length > 0)
              {
                for (int cnt = 0; cnt < response.Referral.Length; cnt++)
                {
                  Log.Write("  Referral {0}:", LogCat.Trace, cnt);
                  Log.Write("    Referral Path: {0}", LogCat.Trace, response.Referral[cnt].AbsolutePath ?? "Empty");
                  Log.Write("    Referral Uri: {0}", LogCat.Trace, response.Referral[cnt].AbsoluteUri ?? "Empty");
                  Log.Write("    Referral Authority: {0}", LogCat.Trace, response.Referral[cnt].Authority ?? "Empty");
                  Log.Write("    Referral Host: {0}", LogCat.Trace, response.Referral[cnt].Host ?? "Empty");
                  Log.Write("    Referral Port: {0}", LogCat.Trace, response.Referral[cnt].Port);
                  Log.Write("    Referral Dns Safe Host: {0}", LogCat.Trace, response.Referral[cnt].DnsSafeHost ?? "Empty");
                  Log.Write("    Referral Is Loopback: {0}", LogCat.Trace, response.Referral[cnt].IsLoopback);
                }

                // if there are referrals, recursefunctions!
                if (string.IsNullOrWhiteSpace(serverOverride))
                {
                  // Referral retries recurse into this Windows LAPS writer, never the legacy one,
                  // so each attribute chases its own referrals under the same one-hop limit.
                  if (config.ReferralChasingToHost && !string.IsNullOrWhiteSpace(response.Referral[0].Host))
                  {
                    Log.Write("Retrying with first referral option as host.", LogCat.Trace);
                    return (ExpireComputerPasswordWinLAPS(computerDN, expireAtDateTime, config, response.Referral[0].Host, response.Referral[0].Port));
                  }
                  if (config.ReferralChasingToPath && !string.IsNullOrWhiteSpace(response.Referral[0].AbsolutePath))
                  {
                    Log.Write("Retrying with first referral option as path.", LogCat.Trace);
                    return (ExpireComputerPasswordWinLAPS(computerDN, expireAtDateTime, config, response.Referral[0].AbsolutePath));
                  }
                  if (config.ReferralChasingToUri && !string.IsNullOrWhiteSpace(response.Referral[0].AbsoluteUri))
                  {
                    Log.Write("Retrying with first referral option as uri.", LogCat.Trace);
                    return (ExpireComputerPasswordWinLAPS(computerDN, expireAtDateTime, config, response.Referral[0].AbsoluteUri));
                  }
                }
              }
              else
              {
                Log.Write("  No referral information.", LogCat.Trace);
              }
            }
            else if (response.ResultCode == ResultCode.ReferralV2)
            {
              Log.Write("Referral (V2) Information:", LogCat.Trace);

              if ((response.Referral != null) && response.Referral.Length > 0)
              {
                for (int cnt = 0; cnt < response.Referral.Length; cnt++)
                {
                  Log.Write("  Referral {0}:", LogCat.Trace, cnt);
                  Log.Write("    Referral Path: {0}", LogCat.Trace, response.Referral[cnt].AbsolutePath ?? "Empty");
                  Log.Write("    Referral Uri: {0}", LogCat.Trace, response.Referral[cnt].AbsoluteUri ?? "Empty");
                  Log.Write("    Referral Authority: {0}", LogCat.Trace, response.Referral[cnt].Authority ?? "Empty");
                  Log.Write("    Referral Host: {0}", LogCat.Trace, response.Referral[cnt].Host ?? "Empty");
                  Log.Write("    Referral Port: {0}", LogCat.Trace, response.Referral[cnt].Port);
                  Log.Write("    Referral Dns Safe Host: {0}", LogCat.Trace, response.Referral[cnt].DnsSafeHost ?? "Empty");
                  Log.Write("    Referral Is Loopback: {0}", LogCat.Trace, response.Referral[cnt].IsLoopback);
                }

                // if there are referrals, recursefunctions!
                if (string.IsNullOrWhiteSpace(serverOverride))
                {
                  if (config.ReferralChasingToHost && !string.IsNullOrWhiteSpace(response.Referral[0].Host))
                  {
                    Log.Write("Retrying with first referral option as host.", LogCat.Trace);
                    return (ExpireComputerPasswordWinLAPS(computerDN, expireAtDateTime, config, response.Referral[0].Host, response.Referral[0].Port));
                  }
                  if (config.ReferralChasingToPath && !string.IsNullOrWhiteSpace(response.Referral[0].AbsolutePath))
                  {
                    Log.Write("Retrying with first referral option as path.", LogCat.Trace);
                    return (ExpireComputerPasswordWinLAPS(computerDN, expireAtDateTime, config, response.Referral[0].AbsolutePath));
                  }
                  if (config.ReferralChasingToUri && !string.IsNullOrWhiteSpace(response.Referral[0].AbsoluteUri))
                  {
                    Log.Write("Retrying with first referral option as uri.", LogCat.Trace);
                    return (ExpireComputerPasswordWinLAPS(computerDN, expireAtDateTime, config, response.Referral[0].AbsoluteUri));
                  }
                }
              }
              else
              {
                Log.Write("  No referral information.", LogCat.Trace);
              }
            }

            // Any unresolved error ends here with false, and the legacy write's result can still
            // make the combined call succeed.
            return false; //can't redirect
          }
        }

        if (config.MeasurePerformance && stopWatch != null)
        {
          stopWatch.Stop();
          Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
        }

        // True means this modify succeeded, independent of the legacy write.
        return true;
      }
      catch (Exception ex)
      {
        // The same HResult is mapped to a hint that the Windows LAPS attribute may be missing.
        if (ex.HResult == -2146233088)
        {
          Log.Write("Error processing reset request - the new Windows LAPS attributes (msLAPS-PasswordExpirationTime) may not exist.", LogCat.Error);
        }
        else
        {
          Log.WriteException("Exception processing reset request.", ex);
        }
        return false;
      }
    }

    /// <summary>
    /// Saves the computer properties (LDAP method).
    /// </summary>
    /// <param name="config">The configuration.</param>
    /// <returns>Boolean indicating success or failure.</returns>
    public bool SaveComputerProperties(DomainQueryConfig config)
    {
      Log.Write("SaveComputerProperties({0});", LogCat.Trace, config);

      // The instance must carry a DN. Without one, nothing is sent and false is returned.
      if (string.IsNullOrWhiteSpace(DistinguishedName))
      {
        return false;
      }

      try
      {
        Stopwatch? stopWatch = null;

        if (config.MeasurePerformance)
        {
          stopWatch = new Stopwatch();
          stopWatch.Start();
        }

        // The connection is built from config alone, with no server override and no referral
        // handling, so a referral result here yields false.
        using (var ldap = new LDAP(config))
        {
          ModifyRequest request = new ModifyRequest
          {
            DistinguishedName = this.DistinguishedName,
          };
          // Only the description attribute is written; every other property on this object is
          // ignored by the save.
          DirectoryAttributeModification attr = new()
          {
            Name = "description",
            Operation = DirectoryAttributeOperation.Replace
          };
          // A null Description replaces the attribute with no value, which clears it (the
          // directory takes no empty string), so it is never left unchanged.
          if (Description != null)
          {
            attr.Add(Description);
          }
          request.Modifications.Add(attr);
          // A non-success result code is logged and reported as false.
          DirectoryResponse response = ldap.SendRequest(request);
          if (response.ResultCode != ResultCode.Success)
          {
            Log.Write("Save computer properties result code: {0} - {1}.", LogCat.Error, response.ResultCode.ToString(), response.ErrorMessage ?? "No Error");
            return false;
          }
        }

        if (config.MeasurePerformance && stopWatch != null)
        {
          stopWatch.Stop();
          Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
        }

        return true;
      }
      catch (Exception ex)
      {
        // Any exception is logged and reported as false rather than thrown.
        Log.WriteException("Exception processing write computer info request.", ex);
        return false;
      }
    }

    /// <summary>
    /// Gets the computers managed by user.
    /// </summary>
    /// <param name="userDistinguishedName">The user distinguished name.</param>
    /// <param name="config">The configuration.</param>
    /// <returns>List&lt;DomainComputer&gt;.</returns>
    public static IReadOnlyList<DomainComputer> GetComputersManagedByUser(string userDistinguishedName, DomainQueryConfig config)
    {
      Log.Write("GetComputersManagedByUser({0}, {1})", LogCat.Trace, userDistinguishedName, config);

      // Starting with an empty list keeps results non-null if the primary backend throws before
      // assigning, and that empty list then leads to the fallback.
      IReadOnlyList<DomainComputer> results = new List<DomainComputer>();

      DomainComputerQueryBase? queryBase = GetBase(config, true);
      if (queryBase == null)
      {
        return new List<DomainComputer>();
      }

      try
      {
        if (config.MeasurePerformance)
        {
          var stopWatch = new Stopwatch();
          stopWatch.Start();
          results = queryBase.GetComputersManagedByUser(userDistinguishedName, config);
          stopWatch.Stop();
          Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
        }
        else
        {
          results = queryBase.GetComputersManagedByUser(userDistinguishedName, config);
        }
      }
      catch (Exception ex)
      {
        Log.WriteException("Exception in GetComputersManagedByUser using primary method.", ex);
      }

      // Zero matches from the primary, whether real or caused by an exception, send the query to
      // the fallback.
      if (results != null && results.Count > 0)
      {
        Log.Write("Found {0} computers.", LogCat.Information, results.Count);

        return results;
      }

      queryBase = GetBase(config, false);
      if (queryBase != null)
      {
        try
        {
          if (config.MeasurePerformance)
          {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            results = queryBase.GetComputersManagedByUser(userDistinguishedName, config);
            stopWatch.Stop();
            Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
          }
          else
          {
            results = queryBase.GetComputersManagedByUser(userDistinguishedName, config);
          }
        }
        catch (Exception ex)
        {
          Log.WriteException("Exception in GetComputersManagedByUser using backup method.", ex);
        }

        if (results != null && results.Count > 0)
        {
          Log.Write("Found {0} computers.", LogCat.Information, results.Count);
        }
        else
        {
          Log.Write("Computers not found using fallback method.", LogCat.Information);
        }

        // The fallback's list is returned even when empty. If the fallback threw, whatever results
        // held from the primary attempt is returned.
        return results!;
      }

      return new List<DomainComputer>();
    }

    /// <summary>
    /// Determines whether computer is [managed by user]
    /// </summary>
    /// <param name="computerGuid">The computer unique identifier.</param>
    /// <param name="userDistinguishedName">The user distinguished name.</param>
    /// <param name="config">The configuration.</param>
    /// <returns><c>true</c> if computer [managed by user]; otherwise, <c>false</c>.</returns>
    public static bool IsComputerManagedByUser(string computerGuid, string userDistinguishedName, DomainQueryConfig config)
    {
      Log.Write("IsComputerdManagedByUser({0}, {1}, {2})", LogCat.Trace, computerGuid, userDistinguishedName, config);

      DomainComputerQueryBase? queryBase = GetBase(config, true);
      if (queryBase == null)
      {
        return false;
      }

      try
      {
        bool results;

        if (config.MeasurePerformance)
        {
          var stopWatch = new Stopwatch();
          stopWatch.Start();
          results = queryBase.IsComputerManagedByUser(computerGuid, userDistinguishedName, config);
          stopWatch.Stop();
          Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
        }
        else
        {
          results = queryBase.IsComputerManagedByUser(computerGuid, userDistinguishedName, config);
        }

        // Only a true answer returns here; a false answer, like an exception, moves on to the
        // fallback.
        if (results)
          return true;
      }
      catch (Exception ex)
      {
        Log.WriteException("Exception in IsComputerdManagedByUser using primary method.", ex);
      }

      queryBase = GetBase(config, false);
      if (queryBase != null)
      {
        try
        {
          bool results;

          if (config.MeasurePerformance)
          {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            results = queryBase.IsComputerManagedByUser(computerGuid, userDistinguishedName, config);
            stopWatch.Stop();
            Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
          }
          else
          {
            results = queryBase.IsComputerManagedByUser(computerGuid, userDistinguishedName, config);
          }

          // The fallback's answer is final, true or false.
          return results;
        }
        catch (Exception ex)
        {
          Log.WriteException("Exception in IsComputerdManagedByUser using backup method.", ex);
          // An exception in the fallback counts as not managed.
          return false;
        }
      }

      return false;
    }

    /// <summary>
    /// Search for computers.
    /// </summary>
    /// <param name="searchConfig">The search configuration.</param>
    /// <param name="config">The query configuration.</param>
    /// <returns>Search results as a list of domain computers.</returns>
    public static ComputerSearchResults SearchForComputers(ComputerSearchConfig searchConfig, DomainQueryConfig config)
    {
      Log.Write("SearchForComputers({0}, {1})", LogCat.Trace, searchConfig, config);

      int totalComputerCount = 0;

      // The backend is not null-checked. With no priority-one backend, the null-forgiving call
      // below throws inside the try, the exception is logged, and the priority-two backend is
      // still tried.
      DomainComputerQueryBase? queryBase = GetBase(config, true);

      List<DomainComputer>? results = null;

      try
      {
        if (config.MeasurePerformance)
        {
          var stopWatch = new Stopwatch();
          stopWatch.Start();
          results = queryBase!.SearchForComputers(searchConfig.SearchTerm, searchConfig.IncludeDescriptionInSearch, searchConfig.IncludeLAPSStatusInResults, config);
          stopWatch.Stop();
          Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
        }
        else
        {
          results = queryBase!.SearchForComputers(searchConfig.SearchTerm, searchConfig.IncludeDescriptionInSearch, searchConfig.IncludeLAPSStatusInResults, config);
        }
      }
      catch (Exception ex)
      {
        Log.WriteException("Exception in SearchForComputers using primary method.", ex);
      }

      // Null or zero results, from a miss or a caught exception, trigger the priority-two search.
      if (results == null || results.Count == 0)
      {
        queryBase = GetBase(config, false);
        if (queryBase != null)
        {
          try
          {
            if (config.MeasurePerformance)
            {
              var stopWatch = new Stopwatch();
              stopWatch.Start();
              results = queryBase.SearchForComputers(searchConfig.SearchTerm, searchConfig.IncludeDescriptionInSearch, searchConfig.IncludeLAPSStatusInResults, config);
              stopWatch.Stop();
              Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);
            }
            else
            {
              results = queryBase.SearchForComputers(searchConfig.SearchTerm, searchConfig.IncludeDescriptionInSearch, searchConfig.IncludeLAPSStatusInResults, config);
            }

          }
          catch (Exception ex)
          {
            Log.WriteException("Exception in SearchForComputers using backup method.", ex);
          }

          if (results == null || results.Count == 0)
          {
            Log.Write("Computers not found using fallback method.", LogCat.Information);
          }
        }
      }
      // If neither backend found anything, an empty, non-null result with a total of 0 is
      // returned.
      if (results == null || results.Count == 0)
      {
        // Every path returns a non-null Computers list, with this empty case using a zero-capacity
        // list.
        return new ComputerSearchResults
        {
          Computers = new List<DomainComputer>(0),
          TotalComputerCount = 0
        };
      }
      // The total is captured before paging, so it counts all matches while Computers holds only
      // one page.
      totalComputerCount = results.Count;
      // The default sort orders by container DN and then by name, which groups computers by
      // container. Sort values other than None and Name keep the backend's order.
      if (searchConfig.Sort == ComputerSearchSortColumn.None)
      {
        // Computers with no container get the key ZZZZZ, so they sort after container DNs that
        // order before it, such as ones beginning CN=, DC= or OU=.
        results = results.OrderBy(x => x.Container == null ? "ZZZZZ" : x.Container.DistinguishedName).ThenBy(x => x.Name).ToList();
      }
      else if (searchConfig.Sort == ComputerSearchSortColumn.Name)
      {
        results = results.OrderBy(x => x.Name).ToList();
      }

      // Paging applies only when Limit is positive; a Limit of 0 or less returns the whole sorted
      // list. The clamped Start and Limit are written back into searchConfig, so the caller sees
      // the adjusted values.
      if (searchConfig.Limit > 0 && results.Count > 0)
      {
        // A Start past the end is pulled back to the last item rather than giving an empty page.
        // With 10 results, Start 12 and Limit 5, Start becomes 9.
        if (searchConfig.Start >= results.Count)
          searchConfig.Start = results.Count - 1;

        if (searchConfig.Start < 0)
          searchConfig.Start = 0;

        // Continuing that example, 9 + 5 = 14 exceeds 10, so Limit becomes 1 and GetRange returns
        // only the tenth computer. With Start 0 and Limit 5 nothing is clamped, and items 0 to 4
        // are returned.
        if ((searchConfig.Start + searchConfig.Limit) > results.Count)
          searchConfig.Limit = (results.Count - searchConfig.Start);

        results = results.GetRange(searchConfig.Start, searchConfig.Limit);
      }

      var returnResults = new ComputerSearchResults
      {
        Computers = results,
        TotalComputerCount = totalComputerCount
      };

      return returnResults;
    }

    /// <summary>
    /// Gets the changed computers since last check.
    /// </summary>
    /// <param name="lastCheck">The last check (datetime).</param>
    /// <param name="config">The domain query configuration.</param>
    /// <returns>List&lt;PasswordCacheData&gt;.</returns>
    public static IReadOnlyList<PasswordCacheData> GetChangedComputersForCache(DateTime lastCheck, DomainQueryConfig config)
    {
      // Always uses the DirectorySearcher backend, with no priority-two retry, whatever the config
      // flags say.
      DomainComputerQueryBase queryBase = new DomainComputerQueryDirectorySearcher();

      // DateTime.MinValue is replaced by 1 January 1980 as the lower bound, so a call with no
      // previous check asks for every computer changed since then.
      if (lastCheck == DateTime.MinValue)
      {
        lastCheck = new DateTime(1980, 1, 1);
      }
      try
      {
        if (config.MeasurePerformance)
        {
          var stopWatch = new Stopwatch();
          stopWatch.Start();
          // The backend receives lastCheck after that adjustment.
          var results = queryBase.GetChangedComputersForCache(lastCheck, config);
          stopWatch.Stop();
          Log.Write("Query took {0}ms.", LogCat.Trace, stopWatch.ElapsedMilliseconds);

          return results;
        }
        else
        {
          return queryBase.GetChangedComputersForCache(lastCheck, config);
        }
      }
      catch (Exception ex)
      {
        // Failures return an empty list, which callers cannot tell apart from no changes.
        Log.WriteException("Exception when getting a list of changed computer objects.", ex);

        return new List<PasswordCacheData>();
      }
    }

    /// <summary>
    /// Gets the computers with no LAPS password.
    /// </summary>
    /// <param name="searchBaseDN">The search base DN.</param>
    /// <param name="excludeNonWindows">if set to <c>true</c> [exclude non windows].</param>
    /// <param name="config">The configuration.</param>
    /// <param name="start">Start index</param>
    /// <param name="limit">Limit number of records</param>
    /// <returns>ReportComputerInfoList.</returns>
    public static ReportComputerInfoList GetComputersWithNoLAPSPassword(string searchBaseDN, bool excludeNonWindows, DomainQueryConfig config, int start, int limit)
    {
      // DirectorySearcher only. start and limit pass straight through, and this method applies no
      // paging of its own.
      DomainComputerQueryBase queryBase = new DomainComputerQueryDirectorySearcher();
      try
      {
        return queryBase.GetComputersWithNoLAPSPassword(searchBaseDN, excludeNonWindows, config, start, limit);
      }
      catch (Exception ex)
      {
        // On error the result is an empty list with TotalRecordCount 0.
        Log.WriteException("Exception when getting a list of computers with no LAPS password set.", ex);

        return new ReportComputerInfoList();
      }
    }

    /// <summary>
    /// Gets the computers with LAPS password expired.
    /// </summary>
    /// <param name="searchBaseDN">The search base DN.</param>
    /// <param name="excludeNonWindows">if set to <c>true</c> [exclude non windows].</param>
    /// <param name="minimumTimeSinceExpiry">Minimum TimeSpan for days since expiry.</param>
    /// <param name="config">The configuration.</param>
    /// <param name="start">Start index</param>
    /// <param name="limit">Limit number of records</param>
    /// <returns>ReportComputerInfoList with expired LAPS passwords.</returns>
    public static ReportComputerInfoList GetComputersWithExpiredLAPSPassword(string searchBaseDN, bool excludeNonWindows, TimeSpan minimumTimeSinceExpiry, DomainQueryConfig config, int start, int limit)
    {
      DomainComputerQueryBase queryBase = new DomainComputerQueryDirectorySearcher();

      Log.Write("Getting computers with expired LAPS password: {0}, {1}", LogCat.Trace, searchBaseDN, minimumTimeSinceExpiry);

      try
      {

        // The paging arguments pass through unchanged, and the total comes from the backend.
        var results = queryBase.GetComputersWithExpiredLAPSPassword(searchBaseDN, excludeNonWindows, minimumTimeSinceExpiry, config, start, limit);

        // A missing result, a zero total and an empty page all collapse to a new empty list, so a
        // page beyond the last one also reports a total of 0.
        if (results == null || results.TotalRecordCount == 0 || results.Records == null || results.Records.Count == 0)
        {
          Log.Write("No results found.", LogCat.Trace);

          return new ReportComputerInfoList();
        }

        Log.Write("Found {0} matching computers out of a total of {1}.", LogCat.Trace, results.Records.Count, results.TotalRecordCount);

        // Only the returned page is re-sorted, by expiry date ascending. Computers with no expiry
        // date come first, because nullable dates with no value order before any date.
        results.Records = results.Records.OrderBy(a => a.ExpiryDate).ToList();

        return results;
      }
      catch (Exception ex)
      {
        // Exceptions give the same empty list as finding no matches.
        Log.WriteException("Exception when getting a list of computers with an expired LAPS password.", ex);

        return new ReportComputerInfoList();
      }
    }

    /// <summary>
    /// Returns whether a computer exists by GUID under a specified container.
    /// </summary>
    /// <param name="computerGuid">The computer GUID.</param>
    /// <param name="containerDn">The container distinguished name.</param>
    /// <param name="config">The DomainQueryConfig).</param>
    /// <returns><c>true</c> if computer exists, <c>false</c> otherwise.</returns>
    public static bool ComputerExists(string computerGuid, string containerDn, DomainQueryConfig config)
    {
      // DirectorySearcher only; any exception is logged and reported as not existing.
      DomainComputerQueryBase queryBase = new DomainComputerQueryDirectorySearcher();
      try
      {
        return queryBase.ComputerExists(computerGuid, containerDn, config);
      }
      catch (Exception ex)
      {
        Log.WriteException("Exception when checking if a computer exists.", ex);

        return false;
      }
    }

    #region Report Classes
    /// <summary>
    /// Class ReportComputerInfoList.
    /// </summary>
    public class ReportComputerInfoList
    {
      /// <summary>
      /// Gets or sets the total record count.
      /// </summary>
      /// <value>The total record count.</value>
      public long TotalRecordCount { get; set; }

      /// <summary>
      /// Gets or sets the records.
      /// </summary>
      /// <value>The records.</value>
      public List<ReportComputerInfo> Records { get; set; } = new List<DomainComputer.ReportComputerInfo>();
    }

    /// <summary>
    /// Class ReportComputerInfo.
    /// </summary>
    public class ReportComputerInfo
    {
      /// <summary>
      /// Gets or sets the distinguished name.
      /// </summary>
      /// <value>The distinguished name.</value>
      public string? DistinguishedName { get; set; }

      /// <summary>
      /// Gets or sets the expiry date.
      /// </summary>
      /// <value>The expiry date.</value>
      public DateTime? ExpiryDate { get; set; }
    }

    #endregion
  }
}
