using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

// Writes the frames it is given into an animated GIF (in the persistent data folder), one after another off the
// main thread; CloseGif ends the file once the frames before it are written. Colours are cut to 3-3-2 bits and
// the pixels stored as plain 9-bit LZW codes.
public class TimelapseGif : MonoBehaviour
{
    public int delay = 10; // hundredths of a second per frame

    BinaryWriter file;
    Task last = Task.CompletedTask;
    int framesRemaining;

    public int FramesRemaining { get { return framesRemaining; } }
    public bool AddingFrames { get { return framesRemaining > 0; } }

    public void AddFrame(ImageData frame)
    {
        // The name is built on every call, but it is used only when no file is open, so a GIF is
        // named by the frame that opened it.
        string path = Application.persistentDataPath + "/timelapse-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".gif";
        Interlocked.Increment(ref framesRemaining);
        // Each frame chains on the previous task, so frames are written one at a time in call
        // order.
        last = last.ContinueWith(t => {
            try { WriteFrame(frame, path); }
            catch (Exception e) { Debug.LogError(e); }
            // Runs even after a failed write, so AddingFrames can still fall back to false.
            Interlocked.Decrement(ref framesRemaining);
        });
    }

    public void CloseGif()
    {
        // Queued behind every earlier frame. The 0x3B trailer ends the file, and the next AddFrame
        // starts a new one.
        last = last.ContinueWith(t => {
            if (file == null)
                return;
            file.Write((byte)0x3B);
            file.Close();
            file = null;
        });
    }

    void WriteFrame(ImageData d, string path)
    {
        if (file == null)
        {
            file = new BinaryWriter(File.Create(path));
            file.Write(Encoding.ASCII.GetBytes("GIF89a"));
            file.Write((short)d.width);
            file.Write((short)d.height);
            // Flags a 256-entry global colour table with 8 bits per channel.
            file.Write(new byte[] { 0xF7, 0, 0 });
            // Palette index bits are rrrgggbb. Red and green scale by 255/7 and blue by 85, so
            // index 255 is white.
            for (int i = 0; i < 256; i++)
                file.Write(new byte[] { (byte)((i >> 5) * 255 / 7), (byte)((i >> 2 & 7) * 255 / 7), (byte)((i & 3) * 85) });
        }
        file.Write(new byte[] { 0x21, 0xF9, 4, 0 });
        file.Write((short)delay);
        file.Write(new byte[] { 0, 0, 0x2C, 0, 0, 0, 0 });
        file.Write((short)d.width);
        file.Write((short)d.height);
        // There is no local palette. The LZW minimum code size is 8, so codes are 9 bits wide, 256
        // is clear and 257 is end.
        file.Write(new byte[] { 0, 8 });

        // a clear code every 250 pixels keeps the decoder's table, and so the code width, from growing
        var bytes = new List<byte>();
        // Packs 9-bit codes least significant bit first, as GIF requires.
        int acc = 0, bits = 0;
        Action<int> emit = code => {
            acc |= code << bits;
            for (bits += 9; bits >= 8; bits -= 8, acc >>= 8)
                bytes.Add((byte)acc);
        };
        for (int i = 0; i < d.width * d.height; i++)
        {
            // After a clear, the decoder adds one entry per later code: 258 + 249 = 507, which
            // stays under the 512 that would widen codes to 10 bits.
            if (i % 250 == 0)
                emit(256);
            // Keeps the top 3 bits of red, 3 of green and 2 of blue, matching the palette layout.
            emit((d.pixelData[i * 3] & 0xE0) | (d.pixelData[i * 3 + 1] >> 5 << 2) | (d.pixelData[i * 3 + 2] >> 6));
        }
        emit(257);
        if (bits > 0)
            bytes.Add((byte)acc);
        byte[] data = bytes.ToArray();
        // Writes sub-blocks of at most 255 bytes, each preceded by its length. The zero byte after
        // them ends the image.
        for (int i = 0; i < data.Length; i += 255)
        {
            file.Write((byte)Math.Min(255, data.Length - i));
            file.Write(data, i, Math.Min(255, data.Length - i));
        }
        file.Write((byte)0);
    }
}
