// Stand-in for the printer's RFID encoder SDK (ZXPSCReader), which no registry serves: one
// simulated Gen2 tag per printer, kept as a text file tag_<printer>.txt in the folder that
// ZXPSC_TAG_DIR names (default: the current folder), so a run's result can be read afterwards.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZXPSCReader.ZXPUHF.UHF
{
    public enum MEMORY_BANK
    {
        USER_BANK = 3
    }

    /// <summary>
    /// One 16-block group; the group's first block is the top bit.
    /// </summary>
    public enum PERMALOCK_MASK : ushort
    {
    }

    public enum LOCK_ACTION
    {
        KILL_PASSWORD_READABLE_PERMAWRITEABLE,
        KILL_PASSWORD_READABLE_WRITEABLE,
        KILL_PASSWORD_READABLE_LOCKED,
        KILL_PASSWORD_NO_ACCESS,
        KILL_PASSWORD_TO_AP_ONLY,
        ACCESS_PASSWORD_PERMAWRITEABLE,
        ACCESS_PASSWORD_WRITEABLE,
        ACCESS_PASSWORD_LOCKED,
        ACCESS_PASSWORD_NO_ACCESS,
        ACCESS_PASSWORD_TO_AP_ONLY
    }

    public enum UNLOCK_ACTION
    {
        KILL_PASSWORD_WRITEABLE,
        KILL_PASSWORD_NO_ACCESS,
        KILL_PASSWORD_TO_AP_ONLY,
        ACCESS_PASSWORD_WRITEABLE,
        ACCESS_PASSWORD_NO_ACCESS,
        ACCESS_PASSWORD_TO_AP_ONLY,
        EPC_MEMORY_WRITEABLE,
        EPC_MEMORY_TO_AP_ONLY,
        USER_MEMORY_WRITEABLE,
        USER_MEMORY_TO_AP_ONLY
    }

    public interface IGen2Tag : IDisposable
    {
        void WriteEPC(byte[] epc);
        void WriteMemory(int bank, int byteOffset, byte[] data);
        void WriteUserMemory(int byteOffset, byte[] data);
        void SetAccessPassword(byte[] password);
        void SetKillPassword(byte[] password);
        void LockTag(byte[] accessPassword, LOCK_ACTION action);
        void UnlockTag(byte[] accessPassword, UNLOCK_ACTION action);
        void PermalockBlock(byte[] accessPassword, MEMORY_BANK bank, uint blockGroup, PERMALOCK_MASK[] masks);
        void KillTag(byte[] killPassword);
    }

    /// <summary>
    /// Banks are kept as hex (bank0 to bank3); bank 0 holds the kill password in bytes 0-3 and the
    /// access password in bytes 4-7, both zero on a new tag. Lock states are kept per area
    /// ("lock.EPC_MEMORY=WRITEABLE"), permalocked blocks as a list of block numbers.
    /// </summary>
    class Gen2Tag : IGen2Tag
    {
        private const int KILL_PASSWORD_OFFSET = 0;
        private const int ACCESS_PASSWORD_OFFSET = 4;

        private readonly string _file;
        private readonly SortedDictionary<string, string> _state = new SortedDictionary<string, string>();

        public Gen2Tag(string printer)
        {
            string name = new string(printer.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            _file = Path.Combine(Environment.GetEnvironmentVariable("ZXPSC_TAG_DIR") ?? "", "tag_" + name + ".txt");
            _state["bank0"] = "0000000000000000";
            if (File.Exists(_file))
            {
                foreach (string line in File.ReadAllLines(_file).Where(l => l.Contains('=')))
                {
                    _state[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                }
            }
        }

        public void WriteEPC(byte[] epc)
        {
            CheckAlive(epc);
            _state["bank1"] = BitConverter.ToString(epc).Replace("-", "");
            Save();
        }

        /// <summary>
        /// Writes here never look at the stored lock or permalock states, so they succeed on locked
        /// or permalocked memory and can grow a bank past any size. A real Gen2 tag refuses writes
        /// to permalocked blocks, refuses writes to locked memory unless the access password has
        /// been given, and has memory of a fixed size.
        /// </summary>
        public void WriteMemory(int bank, int byteOffset, byte[] data)
        {
            CheckAlive(data);
            byte[] memory = Bank(bank);
            Array.Resize(ref memory, Math.Max(memory.Length, byteOffset + data.Length));
            Array.Copy(data, 0, memory, byteOffset, data.Length);
            _state["bank" + bank] = BitConverter.ToString(memory).Replace("-", "");
            Save();
        }

        public void WriteUserMemory(int byteOffset, byte[] data)
        {
            WriteMemory((int)MEMORY_BANK.USER_BANK, byteOffset, data);
        }

        public void SetAccessPassword(byte[] password)
        {
            WriteMemory(0, ACCESS_PASSWORD_OFFSET, password);
        }

        public void SetKillPassword(byte[] password)
        {
            WriteMemory(0, KILL_PASSWORD_OFFSET, password);
        }

        public void LockTag(byte[] accessPassword, LOCK_ACTION action)
        {
            SetLockState(accessPassword, action.ToString());
        }

        public void UnlockTag(byte[] accessPassword, UNLOCK_ACTION action)
        {
            SetLockState(accessPassword, action.ToString());
        }

        public void PermalockBlock(byte[] accessPassword, MEMORY_BANK bank, uint blockGroup, PERMALOCK_MASK[] masks)
        {
            CheckPassword(accessPassword, ACCESS_PASSWORD_OFFSET);
            string key = "permalocked." + bank;
            SortedSet<long> blocks = new SortedSet<long>(_state.ContainsKey(key) ? _state[key].Split(',').Select(long.Parse) : new long[0]);
            for (int group = 0; group < masks.Length; group++)
            {
                for (int bit = 0; bit < 16; bit++)
                {
                    if (((ushort)masks[group] & (0x8000 >> bit)) != 0)
                    {
                        blocks.Add((blockGroup + group) * 16L + bit);
                    }
                }
            }
            _state[key] = string.Join(",", blocks);
            Save();
        }

        public void KillTag(byte[] killPassword)
        {
            CheckPassword(killPassword, KILL_PASSWORD_OFFSET);
            _state["killed"] = "yes";
            Save();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// An action name is an area and the state it is put in, e.g. ACCESS_PASSWORD_LOCKED.
        /// </summary>
        private void SetLockState(byte[] accessPassword, string action)
        {
            CheckPassword(accessPassword, ACCESS_PASSWORD_OFFSET);
            int areaEnd = action.IndexOf('_', action.IndexOf('_') + 1);
            _state["lock." + action.Substring(0, areaEnd)] = action.Substring(areaEnd + 1);
            Save();
        }

        private void CheckPassword(byte[] password, int offset)
        {
            CheckAlive(password);
            if (!password.SequenceEqual(Bank(0).Skip(offset).Take(4)))
            {
                throw new UnauthorizedAccessException("Wrong password for the tag in " + _file);
            }
        }

        private void CheckAlive(byte[] buffer)
        {
            if (_state.ContainsKey("killed"))
            {
                throw new InvalidOperationException("The tag in " + _file + " is killed");
            }
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
        }

        private byte[] Bank(int bank)
        {
            string hex;
            _state.TryGetValue("bank" + bank, out hex);
            hex = hex ?? "";
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        private void Save()
        {
            File.WriteAllLines(_file, _state.Select(pair => pair.Key + "=" + pair.Value));
        }
    }
}
