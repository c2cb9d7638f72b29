/*
 * Produces the private executable: a copy of the game's executable with one byte changed and a new
 * section appended. The new section holds a rebuilt import table that adds IrosekaOverlay from
 * iroseka_overlay.dll, so Windows loads the overlay when the program starts. Input is accepted
 * only when its SHA-256 equals one of two fixed digests, and the header offsets used are those of
 * a 32-bit PE image.
 */
using System;
using System.IO;
using System.Text;

internal static class PrivateExecutable {
    private const string Clean = "56F6F3A86825512456E880AEDCF42BC9C99BD8E67575AA06200B897F62CE6E0F";
    private const string Legacy = "CACDBE6BA9BB90B3818E0AC748B391681D5483DB406B90EA7319204E0C3AB90A";

    /// <summary>
    /// BitConverter uses the machine byte order, which is little-endian on Windows and matches the
    /// PE format.
    /// </summary>
    private static int Get(byte[] bytes, int offset) { return BitConverter.ToInt32(bytes, offset); }
    private static void Put(byte[] bytes, int offset, int value) {
        Buffer.BlockCopy(BitConverter.GetBytes(value), 0, bytes, offset, 4);
    }
    /// <summary>
    /// Rounds up to a multiple of alignment; e.g. Align(173, 512) is 512, and Align(1024, 512)
    /// stays 1024.
    /// </summary>
    private static int Align(int length, int alignment) { return (length + alignment - 1) / alignment * alignment; }

    internal static byte[] Build(byte[] source) {
        string digest = PatchFiles.Digest(source);
        if (digest != Clean && digest != Legacy)
            throw new IOException("此版本的游戏程序无法创建中文启动入口。");

        // Offset 0x3C holds the PE header position. NumberOfSections is at +6,
        // SizeOfOptionalHeader at +20, and the optional header starts at +24. Section headers are
        // 40 bytes each, so table is where a new header goes and lastSection is the final existing
        // one.
        int pe = Get(source, 0x3c), optional = pe + 24,
            sectionCount = BitConverter.ToUInt16(source, pe + 6),
            optionalSize = BitConverter.ToUInt16(source, pe + 20),
            firstSection = optional + optionalSize, table = firstSection + sectionCount * 40,
            lastSection = table - 40;
        // The new section's file data starts at the file length rounded up to FileAlignment. Its
        // RVA follows the last section's address plus the larger of its virtual and raw sizes,
        // rounded up to SectionAlignment.
        int sectionAlignment = Get(source, optional + 32), fileAlignment = Get(source, optional + 36);
        int oldSize = Align(source.Length, fileAlignment);
        int newRva = Align(Get(source, lastSection + 12) +
            Math.Max(Get(source, lastSection + 8), Get(source, lastSection + 16)), sectionAlignment);
        // Offset 104 in a PE32 optional header is the import data directory, holding an RVA and a
        // size.
        int importDir = optional + 104;
        int importRva = Get(source, importDir), importSize = Get(source, importDir + 4);
        int importOffset = 0;
        // Converts the import table RVA to a file offset by finding the section whose raw data
        // covers the whole table.
        for (int s = firstSection; s < table; s += 40) {
            int rva = Get(source, s + 12);
            if (importRva >= rva && importRva + importSize <= rva + Get(source, s + 16))
                importOffset = Get(source, s + 20) + importRva - rva;
        }
        // Refuses when the import table was not located or is not a whole number of 20-byte
        // descriptors. It also refuses when SizeOfHeaders (+60) leaves no room for another 40-byte
        // section header.
        if (importOffset == 0 || importSize < 20 || importSize % 20 != 0 ||
            table + 40 > Get(source, optional + 60))
            throw new IOException("游戏程序的导入表布局不受支持。");

        // The new section holds the existing descriptors without their null terminator, the added
        // descriptor, and a new terminator, then two thunk lists, the DLL name, and a hint/name
        // entry. Example with importSize 100: copiedBytes is 80, newImportSize 120, thunk 120,
        // nameRva 128 and payload 136. The 20-byte DLL name puts hint at 156, and the 15-byte
        // procedure name makes payloadBytes 173, which is one 512-byte block.
        int copiedBytes = importSize - 20, newImportSize = importSize + 20;
        int thunk = Align(newImportSize, 4), nameRva = thunk + 8, payload = nameRva + 8;
        byte[] dllName = Encoding.ASCII.GetBytes("iroseka_overlay.dll\0");
        int hint = Align(payload + dllName.Length, 2);
        byte[] procedure = Encoding.ASCII.GetBytes("IrosekaOverlay\0");
        int payloadBytes = hint + 2 + procedure.Length;
        int newSize = Align(payloadBytes, fileAlignment);
        // The array starts zero-filled, which supplies the new terminating descriptor, the zero
        // ends of both thunk lists, and the zero hint.
        byte[] result = new byte[oldSize + newSize];
        Buffer.BlockCopy(source, 0, result, 0, source.Length);
        result[0x43764] = 0x86;
        // Updates NumberOfSections, SizeOfInitializedData (+8) and SizeOfImage (+56), clears
        // CheckSum (+64), and points the import directory at the new section.
        result[pe + 6] = (byte)(sectionCount + 1);
        Put(result, optional + 8, Get(result, optional + 8) + newSize);
        Put(result, optional + 56, Align(newRva + payloadBytes, sectionAlignment));
        Put(result, optional + 64, 0);
        Put(result, importDir, newRva);
        Put(result, importDir + 4, newImportSize);
        // Fills the new section header: name, virtual size, RVA, raw size, raw data offset, and
        // characteristics 0xC0000040 (initialized data, readable, writable) written little-endian.
        Encoding.ASCII.GetBytes(".irscn").CopyTo(result, table);
        Put(result, table + 8, payloadBytes);
        Put(result, table + 12, newRva);
        Put(result, table + 16, newSize);
        Put(result, table + 20, oldSize);
        result[table + 36] = 0x40; result[table + 37] = 0x00; result[table + 38] = 0x00; result[table + 39] = 0xc0;
        Buffer.BlockCopy(source, importOffset, result, oldSize, copiedBytes);
        // Fills the added descriptor after the copied ones: OriginalFirstThunk at +0, Name at +12
        // and FirstThunk at +16. The offset held in nameRva is the second thunk list, which serves
        // as the import address table.
        Put(result, oldSize + copiedBytes, newRva + thunk);
        Put(result, oldSize + copiedBytes + 12, newRva + payload);
        Put(result, oldSize + copiedBytes + 16, newRva + nameRva);
        // Both thunk entries point at the same hint/name entry. Its two-byte hint stays zero, so
        // the function is looked up by name.
        Put(result, oldSize + thunk, newRva + hint);
        Put(result, oldSize + nameRva, newRva + hint);
        Buffer.BlockCopy(dllName, 0, result, oldSize + payload, dllName.Length);
        Buffer.BlockCopy(procedure, 0, result, oldSize + hint + 2, procedure.Length);
        return result;
    }
}
