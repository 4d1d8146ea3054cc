namespace AlgoAdeAt25.AlgoAt25SL321
{
    /// <summary>Secured OTP area: enter (B1h), exit (C1h), and the position argument of special reads.</summary>
    public enum UserOTProtectedCommands : byte
    {
        Entry = 0xB1,
        Exit = 0xC1,
        /// <summary>
        /// Not a device opcode; it is passed as the position argument when reading the security
        /// register with ReadSpecialData.
        /// </summary>
        Run = 0x0A
    }

    /// <summary>Special device reads.</summary>
    public enum DeviceSpecialCommands : byte
    {
        ReadSecurity = 0x2B
    }

    /// <summary>Lock-down of the secured OTP area (security register bit 1).</summary>
    public enum CommandsAt25One : byte
    {
        Unlock = 0x2F
    }
}
