/*
 * Holds one resource's contents as a byte array and loads them lazily. Reading ResourceData loads
 * the data if it is not loaded yet, then refreshes the access time that ResourceObject.FreeIfAged
 * checks. Loading tries a file with the requested name in the override directory first. If that
 * file is missing or cannot be read, it falls back to the embedded manifest stream named by
 * assemblyFilename. Free drops the bytes, so a later read loads them again.
 */
using System;
using System.IO;
using System.Reflection;

namespace zentenix.resourcemanager
{
  public class BinaryResource : ResourceObject
  {
    private byte[] resourceData;

    public byte[] ResourceData
    {
      get
      {
        if (!Loaded)
        {
          // This reloads after Free or aging by calling LoadObject directly rather than through
          // Load.
          LoadObject();
        }
        Touch();

        return resourceData;
      }
    }

    public BinaryResource(Assembly resourceAssemblyObject, string assemblyName, string resourceFilename)
       : base(resourceAssemblyObject, assemblyName, resourceFilename)
    {
    }

    protected override void LoadObject()
    {
      Touch();
      // Resetting this makes the assembly fallback below run unless the override read succeeds.
      this.Loaded = false;

      // get override directory
      string overrideDir = GetOverrideDir();

      // attempt to load file frm override dir
      if (!string.IsNullOrWhiteSpace(overrideDir))
      {
        string testPath = Path.Combine(overrideDir, this.requestedFilename);
        if (File.Exists(testPath))
        {
          zentenix.log.Log.Write("Override file found for {0}.", log.LogCat.Important, this.requestedFilename);
          try
          {
            // If this read fails, Loaded stays false and control falls through to the embedded
            // resource.
            this.resourceData = File.ReadAllBytes(testPath);
            this.Loaded = true;
          }
          catch (Exception)
          {
            /* do nothing, we'll load from assembly*/
          }
        }
      }

      // fallback; attempt to load from assembly
      if (!this.Loaded)
      {
        try
        {
          // GetManifestResourceStream returns null for an unknown name, so the Length access
          // throws NullReferenceException, which the catches below turn into
          // FileNotFoundException.
          using (Stream fileresource = resourceAssembly.GetManifestResourceStream(this.assemblyFilename))
          {
            // load the data
            resourceData = new byte[fileresource.Length];
            fileresource.Read(resourceData, 0, (int)fileresource.Length);
          }
          this.Loaded = true;
        }
        catch (FileNotFoundException)
        {
          throw;
        }
        catch (NullReferenceException ex)
        {
          // thrown if resource doesn't exist
          throw new FileNotFoundException("Null value for requested resource: " + this.assemblyFilename, ex);
        }
        catch (Exception ex)
        {
          if (ex.HResult == -2147467261)
          {
            // null resource
            throw new FileNotFoundException("Null value for requested resource: " + this.assemblyFilename, ex);
          }
          throw new FileNotFoundException("Unable to load resource '" + this.assemblyFilename + "'");
        }
      }
    }

    public override void Free()
    {
      // Clearing Loaded makes the next ResourceData read or Load call read the resource again.
      Loaded = false;
      resourceData = null;
      GC.Collect(); // Measurable drop in ram memory after external image deletions...
    }
  }
}
