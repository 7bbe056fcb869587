/*
 * Builds .pkg files from .bin files in the program's own directory, as directed by ini.xml, and
 * then ends the application. All the work runs in the window constructor. It first deletes the old
 * .pkg files in that directory. Then, for each pkg entry in the XML, it finds the matching .bin
 * and builds three parts: a 128-byte package header, a 48-byte file header and the raw data. It
 * fills in the sizes and 16-bit word checksums and appends the result to a .pkg file. Any
 * exception is shown in a message box, and the application shuts down either way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Windows;
using System.Text;

namespace AutoPkgCreate
{

   public partial class MainWindow : Window
    {
        /// <summary>
        /// Size of the name field at the start of the package header, at offset 0; the name takes
        /// at most 31 bytes, so at least one zero byte follows it.
        /// </summary>
        private const int FileNameLen = 32;
        /// <summary>
        /// Size of the zero-filled field that follows the name, at offsets 32 to 119.
        /// </summary>
        private const int FileShaLen = 88;

        /// <summary>
        /// Runs the whole conversion before the window is ever used, then calls Shutdown, so the
        /// window serves only as the host for this job.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            try
            {
                // BaseDirectory ends with a separator, so GetDirectoryName gives back that same
                // directory without the trailing separator.
                DirectoryInfo workDirInfo = new DirectoryInfo(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory));

                string Target_Path = workDirInfo.FullName;

                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(workDirInfo + "\\ini.xml");


                //まずはxmlファイルよりbinファイル名を取得


                DirectoryInfo PkgDelDir = new DirectoryInfo(Target_Path);

                // Old packages are removed first because each package below is written with
                // FileMode.Append and would otherwise grow onto the old contents.
                FileInfo[] PkgDelList = PkgDelDir.GetFiles("*.pkg", System.IO.SearchOption.TopDirectoryOnly);

                for (int PkgDelidx = 0; PkgDelidx < PkgDelList.Length; PkgDelidx++)
                {
                    File.Delete(PkgDelList[PkgDelidx].FullName);
                }

                // Count of .bin files. It is decremented once per XML entry to decide the
                // last-entry flag written at offset 172.
                int FileSearchCnt = (PkgDelDir.GetFiles("*.bin", System.IO.SearchOption.TopDirectoryOnly)).Length;

                foreach (XmlNode node in xdoc.SelectNodes("/root/localPkg/pkg"))
                {


                    //それ以外の必要な変数の初期化


                    byte[] pkgData = new byte[8000000];

                    byte[] FileName = Enumerable.Repeat((byte)0x00, FileNameLen).ToArray<byte>();

                    byte[] FileSha = Enumerable.Repeat((byte)0x00, FileShaLen).ToArray<byte>();

                    byte[] HeadSize = new byte[4];
                    byte[] HeadSha = new byte[4];

                    int posFileName = 0;
                    // Header layout: name 0..31, zero field 32..119, data size 120..123, checksum
                    // 124..127, which makes totalfix 128 (0x80).
                    int posFileSha = posFileName + FileName.Length;
                    int posHeadSize = posFileSha + FileSha.Length;
                    int posHeadSha = posHeadSize + HeadSize.Length;

                    int totalfix = FileName.Length + FileSha.Length + HeadSize.Length + HeadSha.Length;


                    //bin,pkgファイルの取得

                    DirectoryInfo di = new DirectoryInfo(Target_Path);
                    String TargetFile = Target_Path;
                    // When several .bin names contain the "file" text, the last match wins. With
                    // no match, TargetFile keeps the directory path.
                    for (int i = 0; i < di.GetFiles("*.bin", System.IO.SearchOption.TopDirectoryOnly).Length; i++)
                    {
                        if (di.GetFiles("*.bin", System.IO.SearchOption.TopDirectoryOnly)[i].Name.Contains(node["file"].InnerText))
                        {
                            TargetFile = di.GetFiles("*.bin", System.IO.SearchOption.TopDirectoryOnly)[i].Name;
                        }
                    }



                    //まずはpkg名を取得

                    String number = TargetFile.Substring(TargetFile.IndexOf(node["file"].InnerText) + (node["file"].InnerText).Length).Replace(".bin", "").Replace("_", "");


                    // Example: with prefixPkg "P", des "D", file text "abc" and a bin named
                    // "abc_012.bin", the number is "012" and the package name is "P_D012.pkg".
                    String pkgfilename = xdoc["root"]["prefixPkg"].InnerText + "_" + node["des"].InnerText + number + ".pkg";

                    String pkg_filePath = Target_Path + "\\" + pkgfilename;

                    // Cuts the name to 31 characters so the 32-byte field keeps a terminating
                    // zero.
                    pkgfilename = pkgfilename.Substring(0, pkgfilename.Length >= (FileName.Length - 1) ? (FileName.Length - 1) : pkgfilename.Length);

                    ASCIIEncoding.ASCII.GetBytes(pkgfilename).CopyTo(FileName, 0);

                    //dataにFileName(Shaなし)+FileSha(Shaだがこの時点ではまだ0)+HeadSize(まだ0)+HeadSha(0)結合したものを移す
                    Array.Copy(FileName, 0, pkgData, posFileName, FileName.Length);
                    Array.Copy(FileSha, 0, pkgData, posFileSha, FileSha.Length);


                    //データ部
                    //対象のファイルの取得
                    String datafilename = Target_Path + "\\" + TargetFile;
                    Byte[] headname;
                    Byte[] datafile = File.ReadAllBytes(datafilename);
                    Byte[] headsize = new byte[4];
                    Byte[] headsha = new byte[4];
                    Byte[] totalsizesha = new byte[4];
                    Byte[] totalsizenum = new Byte[4];

                    int headsizenum = 0;

                    int headshanum = 0;

                    int i1 = 0, i2 = 0, pkgshanum = 0;

                    int pos_size = totalfix + 32;
                    int pos_sha = pos_size + headsize.Length;
                    int pos_totalsizesha = pos_sha + headsha.Length;
                    int pos_totalsize = pos_totalsizesha + totalsizesha.Length;

                    //headnameをASCII形式でpkgDataに入れる
                    headname = ASCIIEncoding.ASCII.GetBytes(TargetFile);
                    // Puts the .bin name at offset 128, at most 31 bytes, in the 32-byte name slot
                    // of the 48-byte file header.
                    Array.Copy(headname, 0, pkgData, totalfix, headname.Length < 31 ? headname.Length : 31);


                    // Skips the 48-byte file header, so the data starts at offset 176.
                    totalfix = totalfix + 48;

                    // Shrinks or grows the buffer to exactly 176 bytes plus the data length, so
                    // the fixed 8,000,000-byte size does not limit the data.
                    Array.Resize(ref pkgData, totalfix + datafile.Length);
                    Array.Copy(datafile, 0, pkgData, totalfix, datafile.Length);

                    totalfix = totalfix + datafile.Length;
                    headsizenum += datafile.Length;
                    int dataword = 0;
                    // Sums the data as big-endian 16-bit words, with int wraparound. An odd final
                    // byte counts as a high byte: bytes 01 02 03 give 0x0102 + 0x0300 = 0x0402.
                    for (i2 = 0; i2 < datafile.Length; i2++)
                    {
                        if (i2 % 2 == 0)
                        {
                            dataword = datafile[i2] << 8;
                        }
                        else
                        {
                            dataword |= datafile[i2];
                            headshanum += dataword;
                        }
                    }
                    if (i2 % 2 != 0)
                    {
                        headshanum += dataword;
                    }

                    // Data size and checksum are stored in BitConverter's byte order, which is the
                    // machine's own order.
                    headsize = BitConverter.GetBytes(headsizenum);
                    headsha = BitConverter.GetBytes(headshanum);
                    totalsizesha = BitConverter.GetBytes(0);
                    // The flag at offset 172 is 0 once the count reaches zero and 1 otherwise,
                    // including when it goes below zero.
                    FileSearchCnt = FileSearchCnt - 1;

                    if (FileSearchCnt == 0)
                    {
                        totalsizenum = BitConverter.GetBytes(0);
                    }
                    else
                    {
                        totalsizenum = BitConverter.GetBytes(1);
                    }
                    Array.Copy(headsize, 0, pkgData, pos_size, headsize.Length);
                    Array.Copy(headsha, 0, pkgData, pos_sha, headsha.Length);
                    Array.Copy(totalsizesha, 0, pkgData, pos_totalsizesha, totalsizesha.Length);
                    Array.Copy(totalsizenum, 0, pkgData, pos_totalsize, totalsizenum.Length);

                    int pkgword = 0;
                    int bindata = 0x80;


                    // The package checksum uses the same word sum over everything from offset 0x80
                    // to the end: the file header, including the fields just written, plus the
                    // data. Because 0x80 is even, the words stay aligned with the data words.
                    for (i1 = bindata; i1 < totalfix; i1++)
                    {
                        if (i1 % 2 == 0)
                        {
                            pkgword = pkgData[i1] << 8;

                        }
                        else
                        {
                            pkgword |= pkgData[i1];
                            pkgshanum += pkgword;
                        }
                    }
                    if (i1 % 2 != 0)
                    {
                        pkgshanum += pkgword;
                    }

                    byte[] pkg_sha_file = new byte[4];
                    byte[] file_size_file = new byte[4];


                    // Stored size is 48 plus the data length, meaning everything after the
                    // 128-byte header.
                    file_size_file = BitConverter.GetBytes(totalfix - bindata);
                    pkg_sha_file = BitConverter.GetBytes(pkgshanum);

                    //PKG部にpkgDataの結果を反映

                    Array.Copy(file_size_file, 0, pkgData, posHeadSize, file_size_file.Length);
                    // The checksum and size must be written last, because the checksum covers
                    // bytes that are only complete at this point.
                    Array.Copy(pkg_sha_file, 0, pkgData, posHeadSha, pkg_sha_file.Length);

                    // BINFile foreach終了時にPKGを書き出す

                    using (FileStream fs = new FileStream(pkg_filePath, FileMode.Append))
                    {
                        // Writes only totalfix bytes. If two entries produce the same name, the
                        // second package is appended after the first.
                        fs.Write(pkgData, 0, totalfix);
                    }


                }

            }
            catch (Exception exc)
            {
                // Reports the exception with its stack trace. Shutdown still follows, so an error
                // stops any further entries.
                MessageBox.Show(exc.ToString());
            }

            Application.Current.Shutdown();
        }




    }
}
