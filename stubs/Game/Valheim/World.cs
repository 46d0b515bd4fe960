// Stand-in for the game's world files and save system: a world folder (local, or in cloud
// storage) holding generation N as _main.N.ok, .fwl2, .db2, .chunks and the chunk files that
// .chunks names; the save number; and FileHelpers reading cloud storage while it is mounted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public sealed class World
{
    public string m_name = "";
    public long m_uid;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    /// <summary>A local folder path, or for cloud storage a path inside it.</summary>
    public string GetSaveDirectory(FileHelpers.FileSource source) => source == FileHelpers.FileSource.Cloud
        ? "worlds/" + m_name
        : Path.Combine(BepInEx.Paths.GameRootPath, "worlds_local", m_name);

    private string Folder => m_fileSource == FileHelpers.FileSource.Cloud
        ? Path.Combine(FileHelpers.CloudRoot, "worlds", m_name)
        : GetSaveDirectory(m_fileSource);

    /// <summary>Loads the uid and the save number from the newest committed generation, or makes a new world.</summary>
    internal static World Load(string name, FileHelpers.FileSource source)
    {
        var world = new World { m_name = name, m_fileSource = source, m_uid = Math.Abs((long)Guid.NewGuid().GetHashCode()) + 1 };
        Directory.CreateDirectory(world.Folder);
        uint newest = Directory.GetFiles(world.Folder, "_main.*.ok")
            .Select(f => uint.TryParse(Path.GetFileName(f).Split('.')[1], out uint n) ? n : 0).DefaultIfEmpty(0u).Max();
        if (newest > 0)
            using (var meta = new BinaryReader(File.OpenRead(Path.Combine(world.Folder, "_main." + newest + ".fwl2"))))
            {
                meta.ReadInt32(); meta.ReadInt32(); meta.ReadString(); meta.ReadString(); meta.ReadInt32();
                world.m_uid = meta.ReadInt64();
            }
        SaveSystem.number = newest;
        return world;
    }

    /// <summary>Writes generation N (headers, then chunk files, the .ok marker last) and removes older ones.</summary>
    internal void WriteGeneration(uint generation, IEnumerable<ZDO> objects)
    {
        string prefix = Path.Combine(Folder, "_main." + generation);
        ZDO[] all = objects.ToArray();
        var chunks = all.GroupBy(z => (ushort)((Chunk(z.GetPosition().x) << 8) | Chunk(z.GetPosition().z))).ToArray();
        foreach (string old in Directory.GetFiles(Folder)) File.Delete(old);
        var body = new MemoryStream();
        using (var meta = new BinaryWriter(body))
        {
            meta.Write(42); meta.Write(m_name); meta.Write(m_name + "-seed"); meta.Write(m_name.GetStableHashCode()); meta.Write(m_uid); meta.Write(generation);
        }
        byte[] metaBytes = body.ToArray();
        using (var file = new BinaryWriter(File.Create(prefix + ".fwl2"))) { file.Write(metaBytes.Length); file.Write(metaBytes); }
        using (var db = new BinaryWriter(File.Create(prefix + ".db2")))
        {
            db.Write(42); db.Write(all.Length);
            foreach (ZDO zdo in all) { db.Write(zdo.m_uid.UserID); db.Write(zdo.m_uid.ID); }
        }
        using (var map = new BinaryWriter(File.Create(prefix + ".chunks")))
        {
            map.Write((ushort)42); map.Write(all.Length); map.Write(chunks.Length);
            foreach (var chunk in chunks)
            {
                map.Write(chunk.Key); map.Write((byte)0); map.Write(generation); map.Write(chunk.Count());
                string name = (chunk.Key >> 8).ToString("x2") + "_" + (chunk.Key & 255).ToString("x2") + "__0_" + generation + ".chunk";
                using var data = new BinaryWriter(File.Create(Path.Combine(Folder, name)));
                data.Write(chunk.Count());
                foreach (ZDO zdo in chunk) { Vector3 p = zdo.GetPosition(); data.Write(p.x); data.Write(p.y); data.Write(p.z); }
            }
        }
        using (var ok = new BinaryWriter(File.Create(prefix + ".ok"))) ok.Write(42);
        SaveSystem.number = generation;
    }

    private static int Chunk(float coordinate) => Math.Clamp((int)Math.Floor(coordinate / 64f) + 128, 0, 255);
}

public static class SaveSystem
{
    internal static uint number;
    private static bool s_saving;

    public static uint GetSaveNumber() => number;
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }

    /// <summary>The folder standing in for cloud storage: DIR/cloud.</summary>
    internal static string CloudRoot => Path.Combine(BepInEx.Paths.GameRootPath, "cloud");
    private static readonly CloudStorageAccess cloudStorage = new CloudStorageAccess();
    private static int mounts;
    internal static bool Mounted => mounts > 0;

    private static CloudStorageAccess CloudStorage => cloudStorage;

    /// <summary>Cloud paths come back relative to the storage root with forward slashes.</summary>
    public static string[] GetFiles(FileSource source, string path, string fileExtension = null, string regexFilter = null)
    {
        string folder = source == FileSource.Cloud ? Path.Combine(CloudRoot, path) : path;
        if (!Directory.Exists(folder)) return Array.Empty<string>();
        return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
            .Where(f => fileExtension == null || f.EndsWith(fileExtension, StringComparison.OrdinalIgnoreCase))
            .Where(f => regexFilter == null || Regex.IsMatch(Path.GetFileName(f), regexFilter))
            .Select(f => source == FileSource.Cloud ? Path.GetRelativePath(CloudRoot, f).Replace('\\', '/') : f)
            .ToArray();
    }

    public static ulong GetFileSize(string path, FileSource source)
        => (ulong)new FileInfo(source == FileSource.Cloud ? Path.Combine(CloudRoot, path) : path).Length;

    public static bool Mount(Splatform.SaveDataAccess access)
    {
        mounts++;
        return true;
    }

    public static void Unmount(Splatform.UnmountMode mode)
    {
        if (mounts > 0) mounts--;
    }

    public sealed class CloudStorageAccess
    {
        /// <summary>Reads a file of cloud storage; only while storage is mounted.</summary>
        public bool ReadFile(string path, out byte[] data)
        {
            data = null;
            string file = Path.Combine(CloudRoot, path);
            if (!Mounted || !File.Exists(file)) return false;
            data = File.ReadAllBytes(file);
            return true;
        }
    }
}

namespace Splatform
{
    public enum SaveDataAccess { Local, Cloud }
    public enum UnmountMode { Default, Force }
}
