// Stand-in for the game's sound engine (AkSoundEngine, AKRESULT): soundbanks loaded from memory get the next id;
// loads and posted events are logged (nothing is played).
using System;
using UnityEngine;

public enum AKRESULT { AK_Success = 1, AK_Fail = 2 }

public static class AkSoundEngine
{
    static uint lastBankId, lastPlayingId;

    public static AKRESULT LoadAndDecodeBankFromMemory(IntPtr in_InMemoryBankPtr, uint in_uInMemoryBankSize, bool decode, string name, bool is_language_specific, out uint out_bankID)
    {
        out_bankID = 0;
        if (in_InMemoryBankPtr == IntPtr.Zero || in_uInMemoryBankSize == 0) return AKRESULT.AK_Fail;
        out_bankID = ++lastBankId;
        Console.WriteLine("AkSoundEngine: loaded bank '" + name + "' (" + in_uInMemoryBankSize + " bytes) as id " + out_bankID);
        return AKRESULT.AK_Success;
    }

    /// <summary>Posts a sound event on an object; returns the playing id.</summary>
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
    {
        uint id = ++lastPlayingId;
        Console.WriteLine("AkSoundEngine: event '" + in_pszEventName + "' on '" + (in_gameObjectID ? in_gameObjectID.name : "") + "' (playing id " + id + ")");
        return id;
    }
}
