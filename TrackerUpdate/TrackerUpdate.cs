/*
 * A self-updater that checks a directory against a signed JSON manifest of SHA-256 file hashes,
 * then swaps that directory in for the installed application. In install mode, Main first verifies
 * the staged folder and waits for the running process to exit. It then renames the current install
 * to a backup, moves the staged folder into place, verifies it again and launches the executable.
 * On failure, the moved and newMoved flags tell the catch block which renames to undo before it
 * relaunches the old version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal class TrackerUpdate
{
    const string PublicKey = "<RSAKeyValue><Modulus>36qDD2prwGWy66rpm6k2wPvS6pA9GCvykr9kNrpxQzvlLd6SZyhSL5GK51HYSIe+qDB9sXKAqzeYfeFHz7aa+cARhytdAMHaJMltvKd/zbONkBsG9+CDh3uOGjPcHlj24CEIK2g50bwAXiU1igqndHlaAD8KmLb/DWw8OUtOypqUkz6HCDcMvHuDeZzz9i02buQfK4BFRp/pPTKwB6fOvy4HiJG0+mSG1k8i8jePozT9vAcYTns5S8LbwqoqTzgRLBbsY2xDy6bPkEZYTjlt6av7oAj6W5aVJXu5V/evuvf23dnqK7xZxUhBg1zBvXcK2SGR+IDLl+qkDeDy13USoqWCxSM4WEVdTtnMRXWfS5pqTXoIzOQjEsveGeeF14TImWjwIc3MW5dE3L2Nu+Q3M2fbhhgtXL1uXxOiks/nCN3zaBPfKmoOC1M71UkxjVCVwFvEwiColmeSrfOguHMPqZStC7jMhcENvcrI3OLxrsMl1iTb4yBzkmUUfMn4xnnh</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Gives an absolute path with no trailing separator, so Verify can test prefixes as root plus
    /// a backslash and cut relative paths at root.Length+1.
    /// </summary>
    static string Full(string p){return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);
    }
    static void Verify(string root)
    {
        root=Full(root);
        byte[] payload=File.ReadAllBytes(Path.Combine(root,"update-manifest.json"));
        byte[] sig=File.ReadAllBytes(Path.Combine(root,"update-manifest.sig"));
        // The signature covers the raw manifest bytes and is checked before parsing, so the JSON
        // is only deserialized once it matches the embedded public key.
        using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(PublicKey);
            if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),sig))throw new Exception("Invalid update signature");
        }
        JavaScriptSerializer serializer=new JavaScriptSerializer();serializer.MaxJsonLength=16*1024*1024;
        var manifest=serializer.Deserialize<System.Collections.Generic.Dictionary<string,object>>(Encoding.UTF8.GetString(payload));
        var files=(System.Collections.Generic.Dictionary<string,object>)manifest["files"];
        foreach(var item in files)
        {
            // Manifest keys use forward slashes; after normalizing, each must resolve inside root,
            // which rejects entries such as "../x".
            string path=Full(Path.Combine(root,item.Key.Replace('/',Path.DirectorySeparatorChar)));
            if(!path.StartsWith(root+"\\",StringComparison.OrdinalIgnoreCase))throw new Exception("Invalid update path");
            // Hashes are compared as lowercase hex without dashes, so manifest values must use
            // that form; a listed file that is absent makes OpenRead throw.
            using(SHA256 sha=SHA256.Create())using(FileStream f=File.OpenRead(path))
                if(BitConverter.ToString(sha.ComputeHash(f)).Replace("-","").ToLowerInvariant()!=(string)item.Value)throw new Exception("Update file verification failed");
        }
        // This second pass rejects reparse points and any file not named in the manifest, apart
        // from the manifest and signature themselves, so added files also fail verification.
        foreach(string path in Directory.GetFileSystemEntries(root,"*",SearchOption.AllDirectories))
        {
            if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new Exception("Invalid update link");
            if(File.Exists(path))
            {
                string rel=path.Substring(root.Length+1).Replace('\\','/');
                if(rel!="update-manifest.json" && rel!="update-manifest.sig" && !files.ContainsKey(rel))throw new Exception("Unexpected update file");
            }
        }
        if(!File.Exists(Path.Combine(root,"lorvaRenTracker.exe")))throw new Exception("Missing launcher");
    }
    static void Move(string from,string to)
    {
        Exception last=null;
        // Retries up to 60 times with 500 ms pauses, about 30 seconds in all, for IO or access
        // errors, then rethrows the last one.
        for(int i=0;i<60;i++)try{Directory.Move(from,to);return;}catch(IOException ex){last=ex; Thread.Sleep(500);}
        catch(UnauthorizedAccessException ex){last=ex; Thread.Sleep(500);}
        throw last;
    }
    [STAThread]static int Main(string[] args)
    {
        string app=null,backup=null;bool moved=false,newMoved=false;
        try
        {
            // Verify mode reports only through the exit code and standard error.
            if(args.Length==2 && args[0]=="--verify"){Verify(args[1]);return 0;}
            if(args.Length!=4 || args[0]!="--install")throw new Exception("Invalid updater arguments");
            app=Full(args[1]);string source=Full(args[2]);
            string work=Path.Combine(Path.GetDirectoryName(app),".lorvaRenTracker-updates")+Path.DirectorySeparatorChar;
            // The source must lie inside the updates folder beside app, and app must already hold
            // a manifest, so only an earlier managed install gets replaced.
            if(!source.StartsWith(work,StringComparison.OrdinalIgnoreCase) || !File.Exists(Path.Combine(app,"update-manifest.json")))throw new Exception("Invalid installation location");
            Verify(source);int pid=int.Parse(args[3]);
            // GetProcessById throws ArgumentException when no such process is running, which is
            // treated as already closed; otherwise it waits up to 120 seconds.
            try{using(Process p=Process.GetProcessById(pid)){if(!p.WaitForExit(120000))throw new Exception("Tracker has not finished closing; update cancelled");}}catch(ArgumentException){}
            // The UTC timestamp plus eight GUID characters keeps backup names distinct across
            // runs.
            backup=app+".previous-"+DateTime.UtcNow.ToString("yyyyMMddHHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8);
            Move(app,backup);moved=true;Move(source,app);newMoved=true;Verify(app);
            ProcessStartInfo installed=new ProcessStartInfo(Path.Combine(app,"lorvaRenTracker.exe"));installed.UseShellExecute=true;installed.WorkingDirectory=app;Process.Start(installed);
            return 0;
        }
        catch(Exception ex)
        {
            // If the new folder was already moved in, it is renamed aside as .failed before the
            // backup returns; if only the first rename happened, the backup is moved straight
            // back.
            try{if(moved){if(newMoved)Move(app,app+".failed-"+Guid.NewGuid().ToString("N"));Move(backup,app);ProcessStartInfo restored=new ProcessStartInfo(Path.Combine(app,"lorvaRenTracker.exe"));restored.UseShellExecute=true;restored.WorkingDirectory=app;Process.Start(restored);}}
            catch(Exception recovery){System.Windows.Forms.MessageBox.Show("Update recovery requires attention: "+recovery.Message,"lorvaRenTracker");}
            if(args.Length>0 && args[0]=="--verify"){Console.Error.WriteLine(ex.Message);return 1;}
            System.Windows.Forms.MessageBox.Show("更新未完成，旧版已保留。\nUpdate did not complete; the previous version has been retained.\n"+ex.Message,"lorvaRenTracker");
            return 1;
        }
    }
}
