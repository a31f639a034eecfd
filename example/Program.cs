// Walks a caller's path through the three libraries on the stubs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AN2K_NET_WRAPPER;
using JALBELIX.JALBELIX_LibraryFunctions;
using RENMEVIO;

// One byte per pixel: 400*300 = 120000 bytes, with a white background of 255.
const uint W = 400, H = 300;
var slap = Enumerable.Repeat((byte)255, (int)(W * H)).ToArray();
// Each finger is a dark block of value 30, 50 pixels wide and 200 tall. Blocks start at x = 40,
// 120, 200 and 280, so they cover 40..89, 120..169 and so on, with 30-pixel gaps between them.
foreach (int x0 in new[] { 40, 120, 200, 280 })
    for (int y = 50; y < 250; y++)
        for (int x = x0; x < x0 + 50; x++) slap[y * W + x] = 30;
Console.WriteLine($"Drew a {W}x{H} slap with four fingers.");

var segmented = new NW_IXMEZA_ProcessImage(new NW_IXMEZA_InputData { ImageFrame = slap, ImageSizeX = W, ImageSizeY = H,
    SegmentImageSizeX = 64, SegmentImageSizeY = 256 }).OutputAfterProcess;
Console.WriteLine($"Segmented: {segmented.Segment_Number} fingers, diagnostic {segmented.Diag.Diagnostic}");
// Each segment's finger number and left, right, top and bottom bounds are cast to fit the
// NW_AN2K_FING_SEGMENT constructor.
var boxes = segmented.Segment_List.Select(s => new NW_AN2K_FING_SEGMENT((int)s.Finger, (short)s.SegBoundingBoxL,
    (short)s.SegBoundingBoxR, (short)s.SegBoundingBoxT, (short)s.SegBoundingBoxB)).ToList();

// The two nulls leave out the optional control reference and domain.
var transaction = new NW_AN2K_ANSI_NIST(NW_AN2K_VERSIONS.NW_VERSION_0300, "CAR", 4, "DEST00001", "ORIG00001",
    "TCN-0001", null, 19.69f, 19.69f, null);
var type14 = new NW_AN2K_Type14_RECORD();
// Uncompressed at 8 bits, so the size is just slap.Length (120000). Only the segment list is
// given; the other four lists are null.
type14.NW_image2ETFStype_14(slap, slap.Length, (int)W, (int)H, 8, 19.69, NW_AN2K_COMP_ALGORITHMS.NW_COMP_NONE,
    NW_AN2K_IMPRESSION_CODES.NW_ETFS_14_LIVE_SCAN_PLAN, "ORIG00001", "example slap",
    NW_AN2K_FINGER_POSITIONS.NW_ETFS_14_FGP_RIGHT_4_FING, null, boxes, null, null, null);
// Index 1 places the Type-14 straight after the Type-1 header, and Buffer then holds the whole
// serialised transaction.
transaction.NW_insert_ANSI_NIST_record_ETFS(type14, 1);
string file = Path.Combine(Path.GetTempPath(), "example.an2");
File.WriteAllBytes(file, transaction.Buffer);
Console.WriteLine($"Wrote {transaction.Buffer.Length} bytes to {file}");

var read = new NW_AN2K_ANSI_NIST(File.ReadAllBytes(file));
var header = read.Info;
Console.WriteLine($"Header: version {header.Version}, {header.TransactionType}, {header.OriginatingAgency} to {header.DestinationAgency}, TCN {header.TransactionControl}");
// Skip(1) passes over the Type-1 header, so only the Type-14 is read.
foreach (var record in read.NW_GetRecordsList().Skip(1))
{
    // Pointing a fresh record wrapper at the parsed record lets Info read its fields in place.
    var info = new NW_AN2K_Type14_RECORD { RecPtr = record.RecPtr }.Info;
    Console.WriteLine($"Type-14: {info.w}x{info.h}, position {string.Join(",", info.finger_position_list)}, segments " +
        string.Join(" ", info.segmentation_list.Select(s => $"{s.fing_id}:[{s.left_bound},{s.right_bound},{s.top_bound},{s.bottom_bound}]")));
}

var data = Encoding.ASCII.GetBytes("operator 42");
// Writes the 11 ASCII bytes at user-data offset 0, then reads the same range into a new array.
JALBELIX_AuxiliaryRoutines.JALBELIX_WriteUserData(0, (uint)data.Length, data);
var back = new byte[data.Length];
JALBELIX_AuxiliaryRoutines.JALBELIX_ReadUserData(0, (uint)back.Length, back);
Console.WriteLine($"Scanner user data read back: \"{Encoding.ASCII.GetString(back)}\"");
