/*
 * Writes and reads save games under the persistent data folder. Each save is a folder that holds a
 * serialized world, a small summary record and a cover screenshot. Save packs the world container
 * on the calling thread. It writes the world file on a background thread and writes the summary
 * and screenshot on the calling thread. Load picks a save folder and unpacks its world file.
 * Failures are appended to a local error log. Some of them are also reported to the in-game
 * kingdom log.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Assets.Code;
using UnityEngine;
using UnityEngine.Events;

public class LoadSave
{
	/// <summary>
	/// True while Load runs, and reset in its finally block even when loading throws.
	/// </summary>
	public static bool Loading = false;
	public static string LastLoadDirectory = null;

	[System.Serializable]
	public class WorldSummaryData
	{
		public ResourceAmount Resources;
		public int Population;
		public DateTime Date;
		public string CityName;
		public int Year;
	}

	static string GetSaveDir()
	{
		return Application.persistentDataPath + "/Saves";
	}

    static string GetErrorLog()
    {
        return Application.persistentDataPath + "/errorlog.txt";
    }

    public static void AppendToLocalErrorLog(string str)
    {
        // Opens in append mode, so each entry is added after the earlier ones under a time and
        // date header.
        StreamWriter writer = new StreamWriter(GetErrorLog(), true);
        writer.WriteLine(string.Empty);
        writer.WriteLine("====================[" + DateTime.Now.ToShortTimeString() + " " + DateTime.Now.ToShortDateString() + "]====================");
        writer.WriteLine(str);
        writer.WriteLine(string.Empty);
        writer.WriteLine(string.Empty);
        writer.Close();
        writer.Dispose();
    }

    static void ErrorToKingdomLog(Exception e)
    {
        AppendToLocalErrorLog("Problem during save" + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);
        KingdomLog.TryLog("saveerror", "There was a problem saving the level. Log located at " + GetErrorLog(), KingdomLog.LogStatus.Warning);
    }

    public static void AutoSave()
    {
        // Autosaves always use the same folder, so each one replaces the previous autosave.
        Save(GetSaveDir() + "/autosave");
    }

	public static void Save(string pathOverride = "", UnityAction onCompleteCallback = null)
	{
		Directory.CreateDirectory(GetSaveDir());

		Guid saveId = Guid.NewGuid();

		// Without an override, each save gets a fresh folder named by a new Guid.
		string savePath = pathOverride != string.Empty ? pathOverride : GetSaveDir() + "/" + saveId;
		Directory.CreateDirectory(savePath);

        try
        {
            Thread saveThread = new Thread(OutToFile);
            // Packing happens here, before the thread starts. Only the file write runs in the
            // background.
            LoadSaveContainer container = new LoadSaveContainer().Pack(null);
            saveThread.Start(new OutData() { LoadSaveContainer = container, Path = savePath + "/world" });
        }
        catch (Exception e)
        {
            ErrorToKingdomLog(e);
            throw;
        }
        finally
        {
            // Runs in the finally block, so the summary is attempted even if starting the save
            // thread failed.
            SaveWorldSummaryData(savePath);
        }

        try
        {
            // A failed screenshot is only logged and does not undo the save.
            World.inst.TakeScreenshot(savePath + "/cover", onCompleteCallback);
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
        }
	}

    class OutData
    {
        public string Path;
        public LoadSaveContainer LoadSaveContainer;
    }

    static void OutToFile(object data)
    {
        OutData outData = (OutData)data;

        BinaryFormatter bf = new BinaryFormatter();
        Stream ws = null;

        try
        {
            ws = new FileStream(outData.Path, FileMode.Create, FileAccess.Write);
            bf.Serialize(ws, outData.LoadSaveContainer);
        }
        catch (Exception e)
        {
            // This runs on the background thread, so errors are written only to the local file.
            AppendToLocalErrorLog("Problem during save" + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);
        }
        finally
        {
            if (ws != null)
            {
                ws.Close();
                ws.Dispose();
            }
        }
    }

	public static void SaveWorldSummaryData(string path)
	{
		//create objects
		WorldSummaryData summary = new WorldSummaryData()
		{
			CityName = TownNameUI.inst.townName,
			Date = DateTime.UtcNow,
			Population = Player.inst.TotalWorkers(),
			Resources = Player.inst.Resources,
			Year = Player.inst.CurrYear
		};

		BinaryFormatter bf = new BinaryFormatter();
		Stream ws = null;

		try
		{
			ws = new FileStream(path + "/summary", FileMode.Create, FileAccess.Write);
			bf.Serialize(ws,summary);
		}
		catch (Exception e)
		{
            ErrorToKingdomLog(e);
			throw;
		}
		finally
		{
			if (ws != null)
			{
				ws.Close();
				ws.Dispose();
			}
		}
	}

	public static WorldSummaryData LoadWorldSummaryData(string path)
	{
		WorldSummaryData retData = null;

		if(File.Exists(path + "/summary"))
		{
			BinaryFormatter bf = new BinaryFormatter();

			try
			{
				using(Stream stream = new FileStream(path + "/summary", FileMode.Open, FileAccess.Read, FileShare.Read))
				{
                    retData = bf.Deserialize(stream) as WorldSummaryData;
				}
			}
            catch (Exception e)
            {
                ErrorToKingdomLog(e);
            }
		}

		// A missing or unreadable summary still yields a record, with a placeholder city name.
		if(retData == null)
		{
			retData = new WorldSummaryData()
			{
				CityName = "Problem loading city stats"
			};
		}

		return retData;
	}

	public static void Load(string guid = "")
	{
		Loading = true;

		try
		{
			// Loads the folder whose name matches guid if one is found. Otherwise it loads the
			// folder most recently written.
			string[] dirs = GetSavePaths();

			if (dirs.Length > 0)
			{
				DateTime maxTime = DateTime.MinValue;
				string foundPath = string.Empty;

				foreach (string dir in dirs)
				{
					Debug.Log(dir);

					string folderName = dir.Substring(dir.LastIndexOf("/", StringComparison.Ordinal));
					
					if (folderName == guid)
					{
						LoadAtPath(dir, "world");
						return;
					}
					else
					{
						DateTime time = Directory.GetLastWriteTime(dir);

						if (time > maxTime)
						{
							maxTime = time;
							foundPath = dir;
						}
					}
				}

				LoadAtPath(foundPath, "world");
			}
		}
		catch (Exception)
		{
			throw;
		}
		finally
		{
			Loading = false;
		}
		
		// Skipped when loading throws, because the exception leaves the method first.
		System.GC.Collect();
	}

	public static void Delete(string path)
	{
		Directory.Delete(path, true);
	}

	public static string [] GetSavePaths()
	{
		// Creating the folder first means an empty array is returned instead of an exception.
		if (! Directory.Exists(GetSaveDir()))
		{
			Directory.CreateDirectory(GetSaveDir());
		}

		return Directory.GetDirectories(GetSaveDir());
	}

	static void LoadAtPath(string path, String filename)
	{
        LastLoadDirectory = path;
		path = path + "/" + filename;

		// A folder without a world file is ignored without any error.
		if (!File.Exists(path)) return;
		BinaryFormatter bf = new BinaryFormatter();
		Stream stream = new FileStream(path, FileMode.Open);
		try
		{
			((LoadSaveContainer)bf.Deserialize(stream)).Unpack(null);
		}
		catch (Exception)
		{
			// Before rethrowing, the main menu switches to its load-error state.
			GameState.inst.mainMenuMode.TransitionTo(MainMenuMode.State.LoadError);
			throw;
		}
		finally
		{
			stream.Close();
			stream.Dispose();
		}
	}
}
