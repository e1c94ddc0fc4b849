namespace AppAnimation2d.Rendering;

/// <summary>
/// Compresor LZW de la variante GIF: los códigos se empaquetan con los bits del byte en orden
/// creciente y el sub-bloque de salida lleva como mucho 255 bytes. Al llenarse los 4096 códigos
/// (12 bits) se emite un código de limpieza y el diccionario se reinicia, igual que en el decodificador.
/// El diccionario es un hash abierto con sondeo lineal; sus arreglos se crean una vez por codificador.
/// </summary>
internal sealed class GifLzwWriter
{
    /// <summary>
    /// 4096 codes at 12 bits is the ceiling of the GIF format. Reaching it triggers a clear code.
    /// </summary>
    private const int MaxCodes = 1 << MaxCodeBits;
    private const int MaxCodeBits = 12;

    /// <summary>
    /// There are 16384 slots for at most 4096 phrases, so the table is never more than a quarter
    /// full and linear probing always reaches a free slot.
    /// </summary>
    private const int HashBits = 14;
    private const int HashSize = 1 << HashBits;
    /// <summary>
    /// Multiplicative hash. The top 14 bits of the 32-bit product become the slot.
    /// </summary>
    private const uint HashMultiplier = 2654435761u;
    private const int BlockSize = 255;

    // _keys: frase (prefijo << 8 | byte), -1 = casilla libre; _codes: código asignado a esa frase.
    private readonly int[] _keys;
    private readonly short[] _codes;
    // El sub-bloque se forma aquí y se vuelca entero al llegar a 255 bytes.
    private readonly byte[] _block;
    private int _blockLength;

    private Stream _output = null!;

    // Códigos empaquetados en orden creciente: el primero ocupa los bits bajos del byte.
    private uint _bitBuffer;
    private int _bitCount;

    // Anchura de los códigos que salen ahora y próximo código libre;
    private int _codeSize;
    private int _nextCode;

    /// <summary>
    /// The tables are allocated once here. Write resets them, so one writer can encode several
    /// frames in a row.
    /// </summary>
    public GifLzwWriter(Stream output)
    {
        this._output = output;
        _keys = new int[HashSize];
        _codes = new short[HashSize];
        _block = new byte[BlockSize];
    }

    public void Write(ReadOnlySpan<byte> indices, int minCodeSize)
    {
        var clearCode = 1 << minCodeSize;
        var endCode = clearCode + 1;

        _output.WriteByte((byte)minCodeSize);
        ResetTable(minCodeSize, endCode);
        EmitCode(clearCode);

        int prefix = indices[0];
        for (var i = 1; i < indices.Length; i++)
        {
            var index = indices[i];
            // The prefix is at most 4095, so a key stays below 2^20 and can never equal the -1
            // used to mark a free slot.
            var key = (prefix << 8) | index;
            var slot = Find(key);

            if (_keys[slot] == key)
            {
                prefix = _codes[slot];
                continue;
            }

            EmitCode(prefix);
            // The new phrase goes into the very slot where the probe stopped, so no second lookup
            // is needed.
            AddEntry(slot, key, minCodeSize, endCode);
            prefix = index;
        }

        EmitCode(prefix);
        // El decodificador añade una entrada más que el compresor al leer el último código:
        // si con ella el código crece un bit, el código de fin ya tiene que salir con esa anchura.
        if (_nextCode == 1 << _codeSize && _codeSize < MaxCodeBits)
        {
            _codeSize++;
        }
        EmitCode(endCode);
        Finish();
    }

    /// <summary>Añade la frase; al llenarse los códigos de 12 bits emite un código de limpieza y reinicia el diccionario.</summary>
    private void AddEntry(int slot, int key, int minCodeSize, int endCode)
    {
        _keys[slot] = key;

        _codes[slot] = (short)_nextCode;
        // The width grows when the code being assigned no longer fits. For example, with
        // minCodeSize 8 the first entry is 258 at 9 bits, and assigning 512 makes later codes 10
        // bits wide.
        if (_nextCode == 1 << _codeSize)
        {
            _codeSize += 1;
        }
        _nextCode++;

        if (_nextCode < MaxCodes)
        {
            return;
        }

        // The clear code is emitted before the reset, so it goes out at 12 bits, which is the
        // width the decoder is expecting at that point.
        EmitCode(1 << minCodeSize);
        ResetTable(minCodeSize, endCode);
    }

    private void ResetTable(int minCodeSize, int endCode)
    {
        Array.Fill(_keys, -1);
        _codeSize = minCodeSize + 1;
        _nextCode = endCode + 1;
    }

    private int Find(int key)
    {
        var slot = (int)((uint)key * HashMultiplier >> (32 - HashBits));
        while (_keys[slot] != -1 && _keys[slot] != key)
            slot = (slot + 1) & (HashSize - 1);
        return slot;
    }

    private void EmitCode(int code)
    {
        // After the loop below, at most 7 bits remain. Adding a code of up to 12 bits still fits
        // in the uint.
        _bitBuffer |= (uint)code << _bitCount;
        _bitCount += _codeSize;
        while (_bitCount >= 8)
        {
            PushByte((byte)_bitBuffer);
            _bitBuffer >>= 8;
            _bitCount -= 8;
        }
    }

    private void PushByte(byte value)
    {
        _block[_blockLength++] = value;
        if (_blockLength != BlockSize)
        {
            return;
        }

        FlushBlock();
    }

    private void FlushBlock()
    {
        if (_blockLength == 0)
        {
            return;
        }

        _output.WriteByte((byte)_blockLength);
        _output.Write(_block, 0, _blockLength);
        _blockLength = 0;
    }

    private void Finish()
    {
        // The last partial byte is written with its high bits set to zero.
        if (_bitCount > 0)
        {
            PushByte((byte)_bitBuffer);
        }

        FlushBlock();
        // A zero-length sub-block ends the image data. Clearing the bit state lets the next Write
        // start on a byte boundary.
        _output.WriteByte(0);
        _bitBuffer = 0;
        _bitCount = 0;
    }
}
