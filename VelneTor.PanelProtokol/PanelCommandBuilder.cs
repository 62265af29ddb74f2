/*
 * Builds the byte packets sent to an access-control panel and parses its replies, with one pair of
 * static methods per operation. Every request starts with 55 55 CC CC, then an operation byte,
 * then a byte equal to the whole packet's length, then its data. Parsers that take govdeBaslangic
 * check the reply's operation and length bytes at govdeBaslangic+4 and +5. They require at least
 * govdeBaslangic plus that length byte in bytes, and read data from govdeBaslangic+6. Writing
 * device settings 2 depends on reading them first, because the write copies back every field it
 * does not change.
 */
using System;
using System.Text;

namespace VelneTor.PanelProtokol;

public static class PanelCommandBuilder
{
    /// <summary>
    /// This is 2^40 − 1 (1,099,511,627,775), the largest number that fits the five card bytes of a
    /// set-id packet.
    /// </summary>
    private const ulong MaksimumKartNo = 0xFF_FFFF_FFFFUL;

    /// <summary>
    /// This group name goes into both the card packet and the group packet. Its five ASCII bytes
    /// are zero-padded to the eight-byte field in each, and a name longer than eight bytes would be
    /// cut.
    /// </summary>
    public const string KartGrupAdi = "GENEL";

    /// <summary>
    /// Cevap çerçevelerinde varsayılan gövde başlangıcı (cevap ayrıştırıcılarının varsayılan indeksi).
    /// </summary>
    public const int PushGovdeBaslangic = 9;

    /// <summary>
    /// Sarmalayıcı başlığı olmayan, doğrudan gelen cevaplarda gövde başlangıcı.
    /// </summary>
    public const int DirektGovdeBaslangic = 0;

    /// <summary>
    /// Panele bir kart kaydı yazar (45 byte). Kart numarası sayı değilse ya da 5 byte'a sığmıyorsa null.
    /// </summary>
    public static byte[]? CreateSetIdCommand(string kartNo, string ogrenciAdSoyad, bool isValid = true)
    {
        // ulong parsing fails on null, empty, negative or non-numeric text. A value above five
        // bytes also gives null rather than a silently cut number, and CreateDeleteIdCommand
        // passes this null through unchanged.
        if (!ulong.TryParse(kartNo, out var numeric) || numeric > MaksimumKartNo)
        {
            return null;
        }

        // The layout is bytes 0-5 for the prefix, operation and length (0x2D = 45), byte 6 for the
        // valid flag, 7-11 for the card number, 14-29 for the name and 30-37 for the group. Every
        // other byte is zero.
        var packet = new byte[45];
        packet[0] = 0x55;
        packet[1] = 0x55;
        packet[2] = 0xCC;
        packet[3] = 0xCC;
        packet[4] = 0x6F;
        packet[5] = 0x2D;
        packet[6] = (byte)(isValid ? 1 : 0);

        // GetBytes returns host byte order, so on a little-endian host, indexes 4 down to 0 write
        // the number most significant byte first. For example, "1234567" = 0x12D687 gives bytes
        // 7-11 = 00 00 12 D6 87.
        var cardBytes = BitConverter.GetBytes(numeric);
        packet[7] = cardBytes[4];
        packet[8] = cardBytes[3];
        packet[9] = cardBytes[2];
        packet[10] = cardBytes[1];
        packet[11] = cardBytes[0];
        packet[12] = 0;
        packet[13] = 0;

        // İsim hanesi: Türkçe harfler ASCII karşılıklarına indirgenir, 16 byte'a kadar, kalanı 0x00.
        var isimBytes = Encoding.ASCII.GetBytes(CihazIcinIsimTemizle(ogrenciAdSoyad, 16));
        // The cleaned name is at most 16 characters and ASCII encodes one byte per character, so
        // it never runs into the group field at 30. Characters that ASCII lacks are encoded as
        // '?'.
        for (var i = 0; i < 16; i++)
        {
            packet[14 + i] = i < isimBytes.Length ? isimBytes[i] : (byte)0;
        }

        // Grup hanesi: kart her zaman "GENEL" grubuna yazılır.
        var grupBytes = Encoding.ASCII.GetBytes(KartGrupAdi);
        for (var i = 0; i < 8; i++)
        {
            packet[30 + i] = i < grupBytes.Length ? grupBytes[i] : (byte)0;
        }

        packet[38] = 0;
        packet[39] = 0;
        packet[40] = 0;
        packet[41] = 0;
        packet[42] = 0;
        packet[43] = 0;
        packet[44] = 0;
        return packet;
    }

    /// <summary>
    /// Kartı geçersiz olarak yeniden yazarak panelden siler.
    /// </summary>
    public static byte[]? CreateDeleteIdCommand(string kartNo)
        => CreateSetIdCommand(kartNo, "SILINDI", isValid: false);

    /// <summary>
    /// Panelin rölesini verilen süre kadar tetikler.
    /// </summary>
    public static byte[] CreateRelayCommand(byte roleIndex = 0, byte sureSaniye = 3)
        => new byte[] { 0x55, 0x55, 0xCC, 0xCC, 0x83, 0x08, roleIndex, sureSaniye };

    /// <summary>
    /// Cihaz bilgisi okuma; cevapta okuyucu sayısı döner.
    /// </summary>
    public static byte[] CreateGetDeviceInfoCommand()
        => new byte[] { 0x55, 0x55, 0xCC, 0xCC, 0x60, 0x06 };

    /// <summary>
    /// The reader count comes from data[8] (govdeBaslangic+14) of an A0 19 reply. The length check
    /// needs govdeBaslangic+25 bytes, matching the 0x19 length byte. With the default of 9 it needs
    /// 34 bytes and reads index 23. okuyucuSayisi stays 0 whenever false is returned.
    /// </summary>
    public static bool TryParseDeviceInfoResponse(byte[] dataBuffer, out byte okuyucuSayisi, int govdeBaslangic = PushGovdeBaslangic)
    {
        okuyucuSayisi = 0;
        if (dataBuffer.Length < govdeBaslangic + 5 + 20 ||
            dataBuffer[govdeBaslangic + 4] != 0xA0 ||
            dataBuffer[govdeBaslangic + 5] != 0x19)
            return false;

        okuyucuSayisi = dataBuffer[govdeBaslangic + 14];
        return true;
    }

    /// <summary>
    /// Okuyucu ayarı yazma.
    /// </summary>
    public static byte[] CreateSetReaderInfoCommand(byte readerIndex, byte readerType, byte socket, byte inOut, byte level, bool antiPassbackValid, byte relay, byte relayDuration, bool logValid)
        => new byte[] { 0x55, 0x55, 0xCC, 0xCC, 0x68, 0x14, readerIndex, readerType, socket, 0x00, inOut, level, (byte)(antiPassbackValid ? 1 : 0), 0x00, 0x00, 0x00, 0xFF, relay, relayDuration, (byte)(logValid ? 1 : 0) };

    /// <summary>
    /// Seviye ayarı yazma; limit iki byte little-endian yazılır.
    /// </summary>
    public static byte[] CreateSetLevelInfoCommand(byte level, bool counterValid, ushort limit = 0)
    {
        // The level goes at byte 6, the counter flag at 7 and the limit at 8-9. BitConverter
        // writes host order, so on a little-endian host a limit of 300 (0x012C) becomes 2C 01.
        byte[] packet = { 0x55, 0x55, 0xCC, 0xCC, 0x6A, 0x0A, level, (byte)(counterValid ? 1 : 0), 0x00, 0x00 };
        var limitBytes = BitConverter.GetBytes(limit);
        packet[8] = limitBytes[0];
        packet[9] = limitBytes[1];
        return packet;
    }

    /// <summary>
    /// Seviye ayarı cevabı: AA 07 başlıklı; sonraki byte sıfırdan farklıysa başarılı.
    /// </summary>
    public static bool TryParseSetLevelInfoResponse(byte[] dataBuffer, out bool basarili, int govdeBaslangic = PushGovdeBaslangic)
    {
        basarili = false;
        // The reply must be at least govdeBaslangic+7 bytes, the 0x07 length, so the result byte
        // at +6 always exists. Any nonzero value counts as success.
        if (dataBuffer.Length < govdeBaslangic + 5 + 2 ||
            dataBuffer[govdeBaslangic + 4] != 0xAA ||
            dataBuffer[govdeBaslangic + 5] != 0x07)
            return false;

        basarili = dataBuffer[govdeBaslangic + 6] != 0;
        return true;
    }

    /// <summary>
    /// "GENEL" grubunu verilen okuyucu için tanımlar (235 byte).
    /// </summary>
    /// <returns>Cevap <see cref="TryParseSetGroupResponse"/> ile okunur.</returns>
    public static byte[] CreateSetGroupCommand(byte readerIndex)
    {
        // The packet is 235 bytes, matching length byte 0xEB. Only bytes 0-32 are written, and the
        // remaining bytes stay zero from allocation.
        byte[] packet = new byte[235];
        packet[0] = 0x55; packet[1] = 0x55; packet[2] = 0xCC; packet[3] = 0xCC;
        packet[4] = 0x73; packet[5] = 0xEB;
        packet[6] = readerIndex;
        packet[7] = 0x01;

        var grupAdi = Encoding.ASCII.GetBytes(KartGrupAdi);
        for (var i = 0; i < 8; i++)
        {
            packet[8 + i] = i < grupAdi.Length ? grupAdi[i] : (byte)0x00; // Group name string
        }

        // Bytes 16-32, like byte 7, are fixed values copied unchanged into every group packet;
        // only the reader index at byte 6 varies.
        packet[16] = 0x01;
        packet[17] = 0xFF;
        packet[18] = 0xFF;
        packet[19] = 0xFF;
        packet[20] = 0x00;
        packet[21] = 0x01;
        packet[22] = 0x01;
        packet[23] = 0x00;
        packet[24] = 0x00; packet[25] = 0x00;
        packet[26] = 0x00; packet[27] = 0x00;
        packet[28] = 0x00; packet[29] = 0x00;
        packet[30] = 0xFF;
        packet[31] = 0x00;
        packet[32] = 0x01;

        return packet;
    }

    public static bool TryParseSetGroupResponse(byte[] dataBuffer, out byte sonuc, int govdeBaslangic = PushGovdeBaslangic)
    {
        sonuc = 0;
        // This checks for a B3 0A reply of 10 bytes. The raw result byte at +6 is returned as is,
        // whereas the level and reader parsers turn theirs into a bool.
        if (dataBuffer.Length < govdeBaslangic + 6 + 4 ||
            dataBuffer[govdeBaslangic + 4] != 0xB3 ||
            dataBuffer[govdeBaslangic + 5] != 0x0A)
            return false;

        sonuc = dataBuffer[govdeBaslangic + 6];
        return true;
    }

    /// <summary>
    /// Tüm grupları sil; cevap <see cref="TryParseResetGroupsResponse"/> ile okunur.
    /// </summary>
    public static byte[] CreateResetGroupsCommand()
        => new byte[] { 0x55, 0x55, 0xCC, 0xCC, 0x75, 0x06 };

    /// <summary>
    /// Tüm grupları sil cevabı: B5 08 başlıklı, ardından silinen grup sayısı (2 byte).
    /// </summary>
    public static bool TryParseResetGroupsResponse(byte[] dataBuffer, out ushort silinenGrupSayisi, int govdeBaslangic = PushGovdeBaslangic)
    {
        silinenGrupSayisi = 0;
        if (dataBuffer.Length < govdeBaslangic + 6 + 2 ||
            dataBuffer[govdeBaslangic + 4] != 0xB5 ||
            dataBuffer[govdeBaslangic + 5] != 0x08)
            return false;

        // ToUInt16 reads +6 and +7 in host order, so on a little-endian host bytes 03 00 give 3
        // deleted groups.
        silinenGrupSayisi = BitConverter.ToUInt16(dataBuffer, govdeBaslangic + 6);
        return true;
    }

    /// <summary>
    /// Panel saatini okuma.
    /// </summary>
    public static byte[] CreateGetTimeCommand()
        => new byte[] { 0x55, 0x55, 0xCC, 0xCC, 0x63, 0x06 };

    /// <returns>A3 0D başlıklı cevap: data[0]=gün, [1]=ay, [2]=yıl-2000, [3]=haftanın günü, [4]=saat, [5]=dakika,
    /// [6]=saniye. Tarih geçersizse false.</returns>
    public static bool TryParseGetTimeResponse(byte[] dataBuffer, out DateTime panelSaati, int govdeBaslangic = PushGovdeBaslangic)
    {
        panelSaati = default;
        // The reply must be at least govdeBaslangic+13 bytes, the 0x0D length. The weekday byte at
        // +9 is skipped because DateTime derives its own weekday.
        if (dataBuffer.Length < govdeBaslangic + 13 ||
            dataBuffer[govdeBaslangic + 4] != 0xA3 ||
            dataBuffer[govdeBaslangic + 5] != 0x0D)
            return false;

        var gun = dataBuffer[govdeBaslangic + 6];
        var ay = dataBuffer[govdeBaslangic + 7];
        // The year byte is an offset from 2000, so 25 gives 2025 and the only years that can be
        // read are 2000 to 2255.
        var yil = 2000 + dataBuffer[govdeBaslangic + 8];
        var saat = dataBuffer[govdeBaslangic + 10];
        var dakika = dataBuffer[govdeBaslangic + 11];
        var saniye = dataBuffer[govdeBaslangic + 12];
        // The constructor throws ArgumentOutOfRangeException for values such as month 0, 30
        // February or hour 24. Catching it turns an invalid panel date into false with panelSaati
        // left at default.
        try
        {
            panelSaati = new DateTime(yil, ay, gun, saat, dakika, saniye, DateTimeKind.Unspecified);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false; // panelden geçersiz tarih
        }
    }

    /// <summary>
    /// Panel saatini verilen yerel zamana ayarlar.
    /// </summary>
    public static byte[] CreateSetTimeCommand(DateTime yerelZaman)
        => new byte[] { 0x55, 0x55, 0xCC, 0xCC, 0x64, 0x0D, (byte)yerelZaman.Day, (byte)yerelZaman.Month, (byte)(yerelZaman.Year - 2000), (byte)yerelZaman.DayOfWeek, (byte)yerelZaman.Hour, (byte)yerelZaman.Minute, (byte)yerelZaman.Second };

    /// <summary>
    /// This reads the reply to CreateSetTimeCommand. That command writes day, month, year−2000,
    /// DayOfWeek (Sunday = 0), hour, minute and second in the order the get-time reply uses. Only
    /// A4 06 is checked here and no data is read.
    /// </summary>
    public static bool TryParseSetTimeResponse(byte[] dataBuffer, int govdeBaslangic = PushGovdeBaslangic)
        => dataBuffer.Length >= govdeBaslangic + 5 + 1 &&
           dataBuffer[govdeBaslangic + 4] == 0xA4 &&
           dataBuffer[govdeBaslangic + 5] == 0x06;

    /// <summary>
    /// Cihaz kimliği okuma.
    /// </summary>
    public static byte[] CreateGetDeviceIdCommand()
        => new byte[] { 0x55, 0x55, 0xCC, 0xCC, 0x10, 0x06 };

    public static bool TryParseGetDeviceIdResponse(byte[] dataBuffer, out PanelKimlikBilgisi kimlik, int govdeBaslangic = PushGovdeBaslangic)
    {
        // A fresh object is assigned before the checks, so on false the caller gets empty fields
        // rather than null.
        kimlik = new PanelKimlikBilgisi();
        // The reply must be at least govdeBaslangic+20 bytes (0x14). Fields are read as reserved
        // at +6, cluster id at +7 and a 12-byte name at +8 to +19.
        if (dataBuffer.Length < govdeBaslangic + 5 + 15 ||
            dataBuffer[govdeBaslangic + 4] != 0x30 ||
            dataBuffer[govdeBaslangic + 5] != 0x14)
            return false;

        kimlik.Reserved = dataBuffer[govdeBaslangic + 6];
        kimlik.ClusterId = dataBuffer[govdeBaslangic + 7];
        var isimBytes = new byte[12];
        Array.Copy(dataBuffer, govdeBaslangic + 8, isimBytes, 0, 12);
        // Trailing NULs and spaces are cut first, then any leading spaces, so a zero-padded
        // "KAPI1" comes back as "KAPI1".
        kimlik.DeviceNameId = Encoding.ASCII.GetString(isimBytes).TrimEnd('\0', ' ').Trim();
        return true;
    }

    /// <summary>
    /// Cihaz kimliği yazma. Küme kimliği 0xC9/0xCA ise, ad boşsa, 12 karakterden uzunsa ya da yazdırılabilir ASCII
    /// dışında karakter içeriyorsa null.
    /// </summary>
    public static byte[]? CreateSetDeviceIdCommand(byte reserved, byte clusterId, string yeniDeviceNameId)
    {
        // Cluster ids 0xC9 and 0xCA are refused outright, and no packet is built for them.
        if (clusterId == 0xC9 || clusterId == 0xCA)
            return null;
        if (string.IsNullOrWhiteSpace(yeniDeviceNameId))
            return null;

        // The name is trimmed before the length check, so "  KAPI-1  " passes as "KAPI-1".
        var temiz = yeniDeviceNameId.Trim();
        if (temiz.Length > 12)
            return null;
        // Only ' ' through '~' is accepted, so every character is one ASCII byte and 12 characters
        // fill exactly bytes 8-19. A letter such as 'ş' gives null instead of being encoded as
        // '?'.
        foreach (var k in temiz)
        {
            if (k < ' ' || k > '~')
                return null;
        }

        byte[] packet = new byte[20];
        packet[0] = 0x55; packet[1] = 0x55; packet[2] = 0xCC; packet[3] = 0xCC;
        packet[4] = 0x11; packet[5] = 0x14;
        packet[6] = reserved;
        packet[7] = clusterId;
        var isimBytes = Encoding.ASCII.GetBytes(temiz);
        for (var i = 0; i < 12; i++)
        {
            packet[8 + i] = i < isimBytes.Length ? isimBytes[i] : (byte)0x00;
        }
        return packet;
    }

    public static bool TryParseSetDeviceIdResponse(byte[] dataBuffer, int govdeBaslangic = PushGovdeBaslangic)
        => dataBuffer.Length >= govdeBaslangic + 5 + 1 &&
           dataBuffer[govdeBaslangic + 4] == 0x31 &&
           dataBuffer[govdeBaslangic + 5] == 0x06;

    /// <summary>
    /// Cihaz ayarı 2 (sunucu IP'si, erişim, ekran, buton) okuma.
    /// </summary>
    public static byte[] CreateGetDeviceSettings2Command()
        => new byte[] { 0x55, 0x55, 0xCC, 0xCC, 0x93, 0x06 };

    /// <returns>D3 26 başlıklı cevap: data[0]=AccessValid, data[1]=AccessAllId, data[2]=ServerIpValid,
    /// data[3..6]=ServerIp, data[7]=DisplayType, data[8..23]=Name, data[24]=ButtonType, data[25]=ButtonCardModeValid,
    /// data[26]=MasterCardModeValid, data[27..31]=MasterCard.</returns>
    public static bool TryParseDeviceSettings2Response(byte[] dataBuffer, out PanelSunucuAyari ayar, int govdeBaslangic = PushGovdeBaslangic)
    {
        // The fields sit at the same indexes CreateSetDeviceSettings2Command writes (6-37 when
        // govdeBaslangic is 0), so a parsed object can be handed straight back to it. The reply
        // must be at least govdeBaslangic+38 bytes, the 0x26 length.
        ayar = new PanelSunucuAyari();
        if (dataBuffer.Length < govdeBaslangic + 38 ||
            dataBuffer[govdeBaslangic + 4] != 0xD3 ||
            dataBuffer[govdeBaslangic + 5] != 0x26)
            return false;

        ayar.AccessValid = dataBuffer[govdeBaslangic + 6];
        ayar.AccessAllId = dataBuffer[govdeBaslangic + 7];
        ayar.ServerIpValid = dataBuffer[govdeBaslangic + 8];
        ayar.ServerIp = new[] { dataBuffer[govdeBaslangic + 9], dataBuffer[govdeBaslangic + 10], dataBuffer[govdeBaslangic + 11], dataBuffer[govdeBaslangic + 12] };
        ayar.DisplayType = dataBuffer[govdeBaslangic + 13];
        var isimBytes = new byte[16];
        Array.Copy(dataBuffer, govdeBaslangic + 14, isimBytes, 0, 16);
        // Only trailing NULs and spaces are cut here, so leading spaces in the name are kept.
        ayar.Name = Encoding.ASCII.GetString(isimBytes).TrimEnd('\0', ' ');
        ayar.ButtonType = dataBuffer[govdeBaslangic + 30];
        ayar.ButtonCardModeValid = dataBuffer[govdeBaslangic + 31];
        ayar.MasterCardModeValid = dataBuffer[govdeBaslangic + 32];
        ayar.MasterCard = new[] { dataBuffer[govdeBaslangic + 33], dataBuffer[govdeBaslangic + 34], dataBuffer[govdeBaslangic + 35], dataBuffer[govdeBaslangic + 36], dataBuffer[govdeBaslangic + 37] };
        return true;
    }

    /// <summary>
    /// Cihaz ayarı 3 (komut, push ve UDP portları) okuma.
    /// </summary>
    public static byte[] CreateGetDeviceSettings3Command()
        => new byte[] { 0x55, 0x55, 0xCC, 0xCC, 0x99, 0x06 };

    /// <returns>D9 2C başlıklı cevap: data[0..1]=komut portu, data[2..3]=push portu, data[4..5]=UDP portu
    /// (her biri 2 byte little-endian).</returns>
    public static bool TryParseDeviceSettings3Response(byte[] dataBuffer, out ushort komutPortu, out ushort pushPortu, out ushort udpPortu, int govdeBaslangic = PushGovdeBaslangic)
    {
        komutPortu = pushPortu = udpPortu = 0;
        // The check needs govdeBaslangic+44 bytes (0x2C), although only data[0..5] are read.
        if (dataBuffer.Length < govdeBaslangic + 5 + 39 ||
            dataBuffer[govdeBaslangic + 4] != 0xD9 ||
            dataBuffer[govdeBaslangic + 5] != 0x2C)
            return false;

        // Ports are read in host order. On a little-endian host, bytes 36 26 give 9782, the port
        // KopruAyarKurallari.BeklenenPushPortu returns for a non-local cloud address.
        komutPortu = BitConverter.ToUInt16(dataBuffer, govdeBaslangic + 6);
        pushPortu = BitConverter.ToUInt16(dataBuffer, govdeBaslangic + 8);
        udpPortu = BitConverter.ToUInt16(dataBuffer, govdeBaslangic + 10);
        return true;
    }

    /// <summary>
    /// Cihaz ayarı 2 yazma: yalnız sunucu IP'si değişir; erişim, ekran ve buton değerleri mevcut ayardan aynen
    /// yazılır.
    /// </summary>
    public static byte[] CreateSetDeviceSettings2Command(PanelSunucuAyari mevcutAyar, byte[] yeniSunucuIp)
    {
        // A null or non-4-byte IP throws ArgumentException, where most other builders return null.
        if (yeniSunucuIp == null || yeniSunucuIp.Length != 4)
            throw new ArgumentException("Sunucu IP'si 4 byte olmalı.", nameof(yeniSunucuIp));

        byte[] packet = new byte[38];
        packet[0] = 0x55; packet[1] = 0x55; packet[2] = 0xCC; packet[3] = 0xCC;
        packet[4] = 0x94; packet[5] = 0x26;
        packet[6] = mevcutAyar.AccessValid;
        packet[7] = mevcutAyar.AccessAllId;
        // This byte is written as 0x01 whatever ServerIpValid the current setting holds.
        packet[8] = 0x01; // Server IP Set
        packet[9] = yeniSunucuIp[0];
        packet[10] = yeniSunucuIp[1];
        packet[11] = yeniSunucuIp[2];
        packet[12] = yeniSunucuIp[3];
        packet[13] = mevcutAyar.DisplayType;
        // A name longer than 16 ASCII bytes is cut to 16, and a shorter one is zero-padded.
        var isimBytes = Encoding.ASCII.GetBytes(mevcutAyar.Name ?? "");
        for (var i = 0; i < 16; i++)
        {
            packet[14 + i] = i < isimBytes.Length ? isimBytes[i] : (byte)0x00;
        }
        packet[30] = mevcutAyar.ButtonType;
        packet[31] = mevcutAyar.ButtonCardModeValid;
        packet[32] = mevcutAyar.MasterCardModeValid;
        // A null or short MasterCard leaves the missing bytes zero, and bytes beyond the fifth are
        // ignored.
        var masterKartBesBayt = mevcutAyar.MasterCard ?? new byte[5];
        for (var i = 0; i < 5 && i < masterKartBesBayt.Length; i++)
        {
            packet[33 + i] = masterKartBesBayt[i];
        }
        return packet;
    }

    /// <summary>
    /// Cihaz ayarı 2 yazma cevabı: D4 06 başlığı.
    /// </summary>
    public static bool TryParseSetDeviceSettings2Response(byte[] dataBuffer, int govdeBaslangic = PushGovdeBaslangic)
        => dataBuffer.Length >= govdeBaslangic + 5 + 1 &&
           dataBuffer[govdeBaslangic + 4] == 0xD4 &&
           dataBuffer[govdeBaslangic + 5] == 0x06;

    public static bool TryParseSetReaderInfoResponse(byte[] dataBuffer, out bool basarili, int govdeBaslangic = PushGovdeBaslangic)
    {
        basarili = false;
        // This checks for an A8 07 reply of 7 bytes. A nonzero byte at +6 means success, the same
        // rule the level reply uses.
        if (dataBuffer.Length < govdeBaslangic + 5 + 2 ||
            dataBuffer[govdeBaslangic + 4] != 0xA8 ||
            dataBuffer[govdeBaslangic + 5] != 0x07)
            return false;

        basarili = dataBuffer[govdeBaslangic + 6] != 0;
        return true;
    }

    /// <summary>
    /// Cihaz keşfi 2; <paramref name="anahtarUret"/> true ise cihaz anahtarını yeniden üretip
    /// <see cref="PanelDiscoverBilgisi.Key"/> olarak döner.
    /// </summary>
    public static byte[] CreateDiscover2Command(bool anahtarUret = false)
        => new byte[] { 0x55, 0x55, 0xCC, 0xCC, 0x40, 0x07, (byte)(anahtarUret ? 1 : 0) };

    /// <summary>
    /// Cihaz keşfi 2 cevabı: 55 55 CC CC 43 2D başlıklı, gövde 0'dan başlar (sarmalayıcısız cevap).
    /// </summary>
    public static bool TryParseDiscover2Response(byte[] receiveBuffer, out PanelDiscoverBilgisi bilgi)
    {
        bilgi = new PanelDiscoverBilgisi();
        // Offsets are fixed from index 0 and the full prefix is checked here, so this parser takes
        // no govdeBaslangic. The 45-byte minimum matches the 0x2D length.
        if (receiveBuffer.Length < 45 ||
            receiveBuffer[0] != 0x55 || receiveBuffer[1] != 0x55 || receiveBuffer[2] != 0xCC || receiveBuffer[3] != 0xCC ||
            receiveBuffer[4] != 0x43 || receiveBuffer[5] != 0x2D)
            return false;

        // The key is read from bytes 6-9 in host byte order.
        bilgi.Key = BitConverter.ToUInt32(receiveBuffer, 6);
        // BitConverter.ToString gives hyphenated uppercase hex, so 00 1A 2B 3C 4D 5E becomes
        // "00-1A-2B-3C-4D-5E".
        bilgi.MacAddress = BitConverter.ToString(receiveBuffer, 10, 6);

        var isimBytes = new byte[16];
        Array.Copy(receiveBuffer, 16, isimBytes, 0, 16);
        bilgi.NetBiosAdi = Encoding.ASCII.GetString(isimBytes).TrimEnd('\0', ' ');

        bilgi.IpAdresi = $"{receiveBuffer[32]}.{receiveBuffer[33]}.{receiveBuffer[34]}.{receiveBuffer[35]}";
        bilgi.SubnetMask = $"{receiveBuffer[36]}.{receiveBuffer[37]}.{receiveBuffer[38]}.{receiveBuffer[39]}";
        bilgi.Gateway = $"{receiveBuffer[40]}.{receiveBuffer[41]}.{receiveBuffer[42]}.{receiveBuffer[43]}";
        bilgi.DhcpIpGleaning = receiveBuffer[44];
        return true;
    }

    /// <summary>
    /// Panel ekranı için ismi hazırlar: Türkçe harfleri ASCII karşılıklarına çevirir, kırpar ve en fazla
    /// <paramref name="maksimumUzunluk"/> karaktere keser.
    /// </summary>
    public static string CihazIcinIsimTemizle(string isim, int maksimumUzunluk = 16)
    {
        // Null, empty or whitespace-only input gives "", so the caller can ASCII-encode the result
        // without a null check.
        if (string.IsNullOrWhiteSpace(isim))
            return "";

        // Only these twelve Turkish letters are mapped, and other non-ASCII characters are left as
        // they are. For example, "Öğretmen Işık" becomes "Ogretmen Isik".
        var temiz = isim.Replace('ı', 'i').Replace('İ', 'I').Replace('ğ', 'g').Replace('Ğ', 'G')
            .Replace('ü', 'u').Replace('Ü', 'U').Replace('ş', 's').Replace('Ş', 'S')
            .Replace('ö', 'o').Replace('Ö', 'O').Replace('ç', 'c').Replace('Ç', 'C').Trim();

        // The cut happens after trimming, so a 20-character result keeps its first 16 characters.
        return temiz.Length <= maksimumUzunluk ? temiz : temiz[..maksimumUzunluk];
    }
}
