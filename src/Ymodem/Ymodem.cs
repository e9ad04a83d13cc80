/*
 * Drives a firmware upload over one shared SerialPort. An EnterUploadMenu overload first talks the
 * device into upload mode at DeviceBaudRate, then YmodemUploadFile or YmodemUploadFtp sends the
 * image as YMODEM 1024-byte blocks at BaudRate, with OpenPort reopening the port whenever the
 * requested rate differs. The transfer sends a block 0 with name and size, waits for ACK and then
 * 'C', streams numbered blocks that each wait for ACK, and finishes with EOT and an empty block 0.
 * Progress and outcome go out through the two events, with the percentage or the bool passed as
 * the sender.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using System.Linq;

namespace Ymodem
{
	public class Ymodem
	{
		/// <summary>
		/// Number of leading bytes dropped from a .bin file before upload; only what follows this
		/// offset is sent.
		/// </summary>
		public int BootLoaderSize { get; set; } = 8192;
		/// <summary>
		/// Set only by the EnterUploadMenu overloads when the device names an error; it is never
		/// cleared here.
		/// </summary>
		public string ErrorText;
		public SerialPort SerialPort = new SerialPort();
		public string Path { get; set; }
		public string PortName { get; set; }
		public int BaudRate { get; set; }
		/// <summary>
		/// DeviceBaudRate is used while entering the upload menu and BaudRate for the transfer;
		/// OpenPort switches between them.
		/// </summary>
		public int DeviceBaudRate { get; set; }

		/// <summary>
		/// Its read position matters: EnterUploadMenu(bool) consumes up to 64 bytes from it, and
		/// YmodemUploadFtp sends from wherever the position then is.
		/// </summary>
		public MemoryStream Memory { get; set; }
		public string FileName { get; set; }
		/// <summary>
		/// When true, YmodemUploadFile takes the image from Memory past its first 64 bytes,
		/// replacing any image read from Path.
		/// </summary>
		public bool streamdata { get; set; } = false;
		
		/// <summary>
		/// Raised after each data block with the clamped percentage boxed as the sender;
		/// DownloadResultEvent likewise passes true or false as the sender.
		/// </summary>
		public event EventHandler NowDownloadProgressEvent;
		public event EventHandler DownloadResultEvent;

		/// <summary>
		/// Two 32-bit state words, seeded by SequenceUploadMenu from the random values it sent:
		/// _s[1] from the first and _s[0] from the second.
		/// </summary>
		private uint[] _s = new uint[2];

		/// <summary>
		/// Mixes the state with shifts and xors and returns the new _s[1] plus the old one;
		/// SequenceUploadMenu ignores that return value and sends the new _s[1], so each call
		/// yields the next value offered to the device.
		/// </summary>
		private uint Xorshift64Plus()
		{
			uint x = _s[0];
			uint y = _s[1];
			_s[0] = y;
			x = x ^ (x << 13);
			_s[1] = x ^ y ^ (x >> 17) ^(y << 5);
			return _s[1] + y;
		}

		/// <summary>
		/// Sends a first random value until a reply contains 11EE, a second until 22DD, then keeps
		/// stepping the generator and sending each new _s[1] until 44BB ends with success. Each
		/// value goes out as its high and low 16-bit halves in decimal after the 5015; prefix, and
		/// each send is tried up to five times. A 33CC reply restarts with fresh values. ReadLine
		/// throws when no full line arrives within the 100 ms read timeout, which lands in the
		/// catch.
		/// </summary>
		private bool SequenceUploadMenu()
		{
			try {
				// Declared before the label, so the restart budget survives each goto.
				int count = 5;
				Start:
				var rd = new Random();

				// Example: r = 0x12345678 is sent as 5015;4660;22136.
				int r = rd.Next(UInt16.MaxValue, int.MaxValue);
				int r2 = rd.Next(UInt16.MaxValue, int.MaxValue);

				string rxData = "";

				// Drops stale input so ReadLine sees replies to this exchange.
				SerialPort.DiscardInBuffer();

				int repeat = 5;

				System.Threading.Thread.Sleep(500);
				while (!rxData.Contains("11EE") && repeat != 0) {
					SerialPort.Write("5015;" + (((r >> 16) & UInt16.MaxValue).ToString()) + ";" + ((r & UInt16.MaxValue).ToString()) + "\r\n");
					System.Threading.Thread.Sleep(100);
					rxData = SerialPort.ReadLine();
					--repeat;
				}

				// Seeds the state even when the exchange above failed.
				_s[1] = (uint)r;
				if (repeat == 0) {
					return false;
				}

				rxData = "";
				SerialPort.DiscardInBuffer();
				repeat = 5;
				while (!rxData.Contains("22DD") && repeat != 0) {
					SerialPort.Write("5015;" + (((r2 >> 16) & UInt16.MaxValue).ToString()) + ";" + ((r2 & UInt16.MaxValue).ToString()) + "\r\n");
					System.Threading.Thread.Sleep(100);	
					rxData = SerialPort.ReadLine();
					--repeat;

					// count is tested before 33CC, so after five restarts the next reply of any
					// kind ends with false.
					if (count == 0) {
						return false;
					}
					else if (rxData.Contains("33CC")) {
						--count;
						goto Start;
					}
				}

				_s[0] = (uint)r2;

				if (repeat == 0) {
					return false;
				}

				// Has no fixed bound; it leaves only on 44BB, a restart, five failed sends of one
				// value, or an exception.
				while (true) {
					Xorshift64Plus();

					rxData = "";
					SerialPort.DiscardInBuffer();
					repeat = 5;

					while (!rxData.Contains("22DD") && repeat != 0) {
						SerialPort.Write("5015;" + (((_s[1] >> 16) & UInt16.MaxValue).ToString()) + ";" + ((_s[1] & UInt16.MaxValue).ToString()) + "\r\n");
						System.Threading.Thread.Sleep(100);
						rxData = SerialPort.ReadLine();
						--repeat;

						// 44BB is tested before count, so success still counts once the restart
						// budget is spent.
						if (rxData.Contains("44BB")) {
							System.Threading.Thread.Sleep(100);
							return true;
						}
						else if (count == 0) {
							return false;
						}
						else if (rxData.Contains("33CC")) {
							--count;
							goto Start;
						}
					}

					if (repeat == 0) {
						return false;
					}
				}
			}
			catch (Exception) {
				// Closing here lets a later OpenPort reopen the port from scratch.
				SerialPort.Close();
				return false;
			}
		}

		/// <summary>
		/// Sends 7329 and two 5s at DeviceBaudRate, and a reply holding a dot is taken as already
		/// in upload mode. On Ready it sends 1 and, once the device says Head, writes up to 64
		/// bytes from Memory's current position and waits 2 s for the verdict. Wait or a dot means
		/// accepted, the named errors set ErrorText, and any other reply returns false without
		/// setting it.
		/// </summary>
		public bool EnterUploadMenu(bool stream)
		{
			if (!OpenPort(DeviceBaudRate)) {
				return false;
			}

			SerialPort.Write("7329\r\n");
			System.Threading.Thread.Sleep(200);
			SerialPort.DiscardInBuffer();
			SerialPort.Write("5");
			System.Threading.Thread.Sleep(200);
			SerialPort.Write("5");
			System.Threading.Thread.Sleep(200);

			String RxData = SerialPort.ReadExisting();

			if (RxData.Contains(".")) {
				return true;
			}
			else if (RxData.Contains("Ready")) {
				SerialPort.Write("1");
				System.Threading.Thread.Sleep(500);
				RxData = SerialPort.ReadExisting();

				if (RxData.Contains("Head")) {
					System.Threading.Thread.Sleep(500);
					// YmodemUploadFile later seeks past these bytes itself, but YmodemUploadFtp
					// sends from the position left here.
					BinaryReader fileReader = new BinaryReader(Memory, System.Text.Encoding.UTF8);
					byte[] buffer = fileReader.ReadBytes(64);

					SerialPort.Write(buffer, 0, buffer.Length);

					System.Threading.Thread.Sleep(2000);

					RxData = SerialPort.ReadExisting();

					if (RxData.Contains("Wait") || RxData.Contains(".")) {
						return true;
					}
					else if (RxData.Contains("Version Error")) {
						ErrorText = "Version Error";
						return false;
					}
					else if (RxData.Contains("UUID Error")) {
						ErrorText = "UUID Error";
						return false;
					}
					else if (RxData.Contains("Header Error")) {
						ErrorText = "Header Error";
						return false;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Chooses the sequence by FileName's ending; a name ending in neither .bin nor .updt
		/// returns true without touching the port, and a null FileName throws.
		/// </summary>
		public bool EnterUploadMenu()
		{
			if (FileName.EndsWith(".bin")) {
				if (!OpenPort(DeviceBaudRate)) {
					return false;
				}

				// An OK reply to 1 is taken to mean upload mode is already active, and nothing
				// else is sent.
				SerialPort.Write("1");
				System.Threading.Thread.Sleep(100);

				if (SerialPort.ReadExisting().Contains("OK")) {
					return true;
				}

				// WriteLine appends the port's NewLine after the explicit \r\n.
				SerialPort.WriteLine("3640\r\n");
				SerialPort.WriteLine("3640\r\n");
				SerialPort.WriteLine("3640\r\n");
				SerialPort.WriteLine("3640\r\n");

				// Only after the exchange succeeds is the port moved to the transfer rate and 1
				// sent.
				if (!SequenceUploadMenu()) {
					return false;
				}

				System.Threading.Thread.Sleep(100);
				SerialPort.DiscardInBuffer();

				// OpenPort closes and reopens only if BaudRate differs from DeviceBaudRate.
				if (!OpenPort(BaudRate)) {
					return false;
				}

				System.Threading.Thread.Sleep(100);
				SerialPort.DiscardInBuffer();
				SerialPort.Write("1");
			}
			else if (FileName.EndsWith(".updt")) {
				// Same exchange as EnterUploadMenu(bool), except the 64-byte header is read from
				// the start of the file at Path, opened fresh each time.
				if (!OpenPort(DeviceBaudRate)) {
					return false;
				}

				SerialPort.Write("7329\r\n");
				System.Threading.Thread.Sleep(200);
				SerialPort.DiscardInBuffer();
				SerialPort.Write("5");
				System.Threading.Thread.Sleep(200);
				SerialPort.Write("5");
				System.Threading.Thread.Sleep(200);

				String RxData = SerialPort.ReadExisting();

				if (RxData.Contains(".")) {
					return true;
				}
				else if (RxData.Contains("Ready")) {
					SerialPort.Write("1");
					System.Threading.Thread.Sleep(500);
					RxData = SerialPort.ReadExisting();

					if (RxData.Contains("Head")) {
						System.Threading.Thread.Sleep(500);
						using (FileStream fs = File.OpenRead(Path)) {
							BinaryReader fileReader = new BinaryReader(fs, System.Text.Encoding.UTF8);
							byte[] buffer = fileReader.ReadBytes(64);

							SerialPort.Write(buffer, 0, buffer.Length);
						}
						System.Threading.Thread.Sleep(2000);

						RxData = SerialPort.ReadExisting();

						if (RxData.Contains("Wait") || RxData.Contains(".")) {
							return true;
						}
						else if (RxData.Contains("Version Error")) {
							ErrorText = "Version Error";
							return false;
						}
						else if (RxData.Contains("UUID Error")) {
							ErrorText = "UUID Error";
							return false;
						}
					}
				}
				return false;
			}
			// Reached after the .bin sequence completes, or for any other ending.
			return true;
		}

		/// <summary>
		/// Reopens only when the rate changes or the port is closed; when it is already open at
		/// baud, PortName is not reapplied. Any exception from Close or Open yields false. The 100
		/// ms ReadTimeout set here bounds ReadLine in SequenceUploadMenu.
		/// </summary>
		private bool OpenPort(int baud)
		{
			try {
				if (SerialPort.BaudRate != baud) {
					SerialPort.Close();
				}

				if (!SerialPort.IsOpen) {
					SerialPort.PortName = PortName;
					SerialPort.BaudRate = baud;
					SerialPort.ReadTimeout = 100;
					SerialPort.Open();

					if (SerialPort.IsOpen) {
						return true;
					}
				}
				else {
					return true;
				}
			}
			catch (Exception) {
				return false;
			}
			return false;
		}

		/// <summary>
		/// Sends Memory from its current position under FileName, with block 0 announcing
		/// Memory.Length as the size. The OpenPort result is ignored, timeouts reach the caller as
		/// an Exception, and Memory is closed on every exit. On success it sends 2, closes the port
		/// and raises DownloadResultEvent with true.
		/// </summary>
		public void YmodemUploadFtp()
		{
			int packetNumber = 0;
			int invertedPacketNumber = 255;
			byte[] data = new byte[1024];
			byte[] crc = new byte[2];

			try {
				OpenPort(BaudRate);
				String RxData = "";
				// Each wait gives up after about 1 s for the first 'C' and about 10 s for any later
				// reply, and the catch below then reports that the device does not answer.
				int receiveProcessTimeout = 10;
				// ReadExisting replaces RxData each time, so the wait ends only when a single
				// chunk contains the character.
				while (!RxData.Contains("C")) {
					System.Threading.Thread.Sleep(100);
					RxData = SerialPort.ReadExisting();

					if (--receiveProcessTimeout == 0) {
						throw new TimeoutException();
					}
				}

				RxData = "";

				// 2 is STX, the YMODEM marker for a 1024-byte block; block 0 uses number 0 and
				// inverse 255.
				SendYmodemInitialPacket(2, packetNumber, invertedPacketNumber, data, 1024, Path, Memory, FileName, crc);

				receiveProcessTimeout = 1000;
				while (!RxData.Contains("\u0006")) {
					System.Threading.Thread.Sleep(10);
					RxData = SerialPort.ReadExisting();

					if (--receiveProcessTimeout == 0) {
						throw new TimeoutException();
					}
				}

				RxData = "";

				receiveProcessTimeout = 1000;
				while (!RxData.Contains("C")) {
					System.Threading.Thread.Sleep(10);
					RxData = SerialPort.ReadExisting();

					if (--receiveProcessTimeout == 0) {
						throw new TimeoutException();
					}
				}

				int read;

				// Example: 2500 bytes give reads of 1024, 1024 and 452; the last block is
				// zero-padded and, being short, ends the loop. A length that is an exact multiple
				// of 1024 ends instead on a read of 0, which jumps straight to EOT.
				do {
					read = Memory.Read(data, 0, 1024);

					switch (read) {
						case 0:
							goto End;
						case 1024:
							break;
						default:
							for (int i = read; i < 1024; ++i) {
								data[i] = 0;
							}
							break;
					}

					// Block numbers start at 1 and wrap from 255 to 0; the inverse always sums
					// with them to 255.
					packetNumber++;

					if (packetNumber > 255) {
						packetNumber -= 256;
					}

					Console.WriteLine(packetNumber);

					invertedPacketNumber = 255 - packetNumber;

					// The CRC covers all 1024 bytes, padding included.
					Crc16Ccitt crc16 = new Crc16Ccitt(InitialCrcValue.Zeros);
					crc = crc16.ComputeChecksumBytes(data);

					SendYmodemPacket(2, packetNumber, invertedPacketNumber, data, 1024, crc);

					// Example: block 3 of a 2500-byte image gives 3072 / 2500 * 100 = 122, clamped
					// to 100.
					int per = (int)(((1024.0f * packetNumber) / Memory.Length) * 100);

					if (per > 100) {
						per = 100;
					}

					NowDownloadProgressEvent?.Invoke(per, new EventArgs());

					RxData = "";

					receiveProcessTimeout = 1000;
					while (!RxData.Contains("\u0006")) {
						System.Threading.Thread.Sleep(10);

						RxData = SerialPort.ReadExisting();

						if (--receiveProcessTimeout == 0) {
							throw new TimeoutException();
						}
					}
				} while (read == 1024);
			// 0x04 is EOT; the empty block 0 that follows closes the YMODEM batch.
			End:

				SerialPort.Write(new byte[] { 0x04 }, 0, 1);

				packetNumber = 0;
				invertedPacketNumber = 255;
				data = new byte[1024];
				crc = new byte[2];

				SendYmodemClosingPacket(2, packetNumber, invertedPacketNumber, data, 1024, crc);

				RxData = "";

				// The final ACK gets up to 100 polls of 100 ms.
				receiveProcessTimeout = 100;
				while (!RxData.Contains("\u0006")) {
					System.Threading.Thread.Sleep(100);
					RxData = SerialPort.ReadExisting();

					if (--receiveProcessTimeout == 0) {
						throw new TimeoutException();
					}
				}
			}
			catch (TimeoutException) {
				// The catch does not close the port, so on timeout the port stays open.
				throw new Exception("Eductor does not answering");
			}
			finally {
				Memory.Close();
			}
			// Reached only after the final ACK.
			SerialPort.Write("2");
			SerialPort.Close();
			DownloadResultEvent?.Invoke(true, new EventArgs());
			return;
		}

		/// <summary>
		/// Builds the image from Path or Memory: a .bin file loses its first BootLoaderSize bytes
		/// and its last byte, a .updt file loses its 64-byte header, and with streamdata set,
		/// Memory past 64 bytes replaces either. Block 0 carries FileName and the trimmed length. A
		/// failed OpenPort or any timeout closes the port and raises DownloadResultEvent with false
		/// instead of throwing.
		/// </summary>
		public void YmodemUploadFile()
		{
			int packetNumber = 0;
			int invertedPacketNumber = 255;
			byte[] data = new byte[1024];
			byte[] crc = new byte[2];
			MemoryStream imageMem = null;

			if (Path != null) {
				if (Path.EndsWith(".bin")) {
					FileStream fileStream = new FileStream(Path, FileMode.Open, FileAccess.Read);
					// Example: a 40000-byte file with BootLoaderSize 8192 yields 31807 bytes read
					// from offset 8192; a file no longer than BootLoaderSize + 1 gives a negative
					// length and the allocation throws.
					byte[] imageData = new byte[fileStream.Length - BootLoaderSize - 1];
					fileStream.Seek(BootLoaderSize, SeekOrigin.Begin);
					fileStream.Read(imageData, 0, (int)(fileStream.Length - BootLoaderSize - 1));
					imageMem = new MemoryStream(imageData);
					fileStream.Close();
				}
				else if (Path.EndsWith(".updt")) {
					FileStream fileStream = new FileStream(Path, FileMode.Open, FileAccess.Read);
					byte[] imageData = new byte[fileStream.Length - 64];

					fileStream.Seek(64, SeekOrigin.Begin);

					fileStream.Read(imageData, 0, (int)(fileStream.Length - 64));
					imageMem = new MemoryStream(imageData);
					fileStream.Close();
				}
			}

			if (streamdata) {
				byte[] imageData = new byte[Memory.Length - 64];
				// Seeks to 64 regardless of where EnterUploadMenu(bool) left the position.
				Memory.Seek(64, SeekOrigin.Begin);
				Memory.Read(imageData, 0, (int)(Memory.Length - 64));
				imageMem = new MemoryStream(imageData);
			}

			// With no source the method returns without raising any event.
			if (imageMem == null) {
				return;
			}

			if (!OpenPort(BaudRate)) {
				DownloadResultEvent?.Invoke(false, new EventArgs());
				return;
			}

			try {
				String RxData = "";
				int receiveProcessTimeout = 10;

				while (!RxData.Contains("C")) {
					System.Threading.Thread.Sleep(100);
					RxData = SerialPort.ReadExisting();
					receiveProcessTimeout--;

					if (receiveProcessTimeout == 0) {
						SerialPort.Close();
						DownloadResultEvent?.Invoke(false, new EventArgs());
						return;
					}
				}

				RxData = "";

				// Passing imageMem makes the announced size the trimmed image length rather than
				// the file length.
				SendYmodemInitialPacket(2, packetNumber, invertedPacketNumber, data, 1024, Path, imageMem, FileName, crc);

				// Each later reply is waited for about 10 s, and its lack ends the upload the same way.
				receiveProcessTimeout = 1000;
				while (!RxData.Contains("\u0006")) {
					System.Threading.Thread.Sleep(10);
					RxData = SerialPort.ReadExisting();

					if (--receiveProcessTimeout == 0) {
						SerialPort.Close();
						DownloadResultEvent?.Invoke(false, new EventArgs());
						return;
					}
				}

				RxData = "";

				receiveProcessTimeout = 1000;
				while (!RxData.Contains("C")) {
					System.Threading.Thread.Sleep(10);
					RxData = SerialPort.ReadExisting();

					if (--receiveProcessTimeout == 0) {
						SerialPort.Close();
						DownloadResultEvent?.Invoke(false, new EventArgs());
						return;
					}
				}

				int read;

				do {
					read = imageMem.Read(data, 0, 1024);

					switch (read) {
						case 0:
							goto End;
						case 1024:
							break;
						default:
							for (int i = read; i < 1024; ++i) {
								data[i] = 0;
							}
							break;
					}

					packetNumber++;

					if (packetNumber > 255) {
						packetNumber -= 256;
					}

					Console.WriteLine(packetNumber);
					invertedPacketNumber = 255 - packetNumber;

					Crc16Ccitt crc16 = new Crc16Ccitt(InitialCrcValue.Zeros);
					crc = crc16.ComputeChecksumBytes(data);
					SendYmodemPacket(2, packetNumber, invertedPacketNumber, data, 1024, crc);

					// Uses imageMem.Length, the trimmed size.
					int per = (int)(((1024.0f * packetNumber) / imageMem.Length) * 100);

					if (per > 100) {
						per = 100;
					}

					NowDownloadProgressEvent?.Invoke(per, new EventArgs());
					RxData = "";

					receiveProcessTimeout = 1000;
					while (!RxData.Contains("\u0006")) {
						System.Threading.Thread.Sleep(10);
						RxData = SerialPort.ReadExisting();

						if (--receiveProcessTimeout == 0) {
							SerialPort.Close();
							DownloadResultEvent?.Invoke(false, new EventArgs());
							return;
						}
					}
				} while (read == 1024);
			End:
				SerialPort.Write(new byte[] { 0x04 }, 0, 1);

				packetNumber = 0;
				invertedPacketNumber = 255;
				data = new byte[1024];
				crc = new byte[2];

				SendYmodemClosingPacket(2, packetNumber, invertedPacketNumber, data, 1024, crc);

				RxData = "";

				receiveProcessTimeout = 100;
				while (!RxData.Contains("\u0006")) {
					System.Threading.Thread.Sleep(100);
					RxData = SerialPort.ReadExisting();

					if (--receiveProcessTimeout == 0) {
						SerialPort.Close();
						DownloadResultEvent?.Invoke(false, new EventArgs());
						return;
					}
				}
			}
			catch (TimeoutException) {
				throw new Exception("Eductor does not answering");
			}
			finally {
				// Runs on every path out of the try, including the early returns on timeout.
				imageMem.Close();
			}
			// Reached only after the final ACK.
			SerialPort.Write("2");
			SerialPort.Close();
			DownloadResultEvent?.Invoke(true, new EventArgs());
			return;
		}

		/// <summary>
		/// Lays out block 0 as the name's characters, each cut to its low byte, then a NUL, the
		/// decimal length of mem, another NUL, and zeros up to dataSize. Example: fw.bin with
		/// length 31807 fills bytes 0-5 with the name, 6 with NUL, 7-11 with the digits and 12 with
		/// NUL. A null filename gives an empty name. The crc argument is only null-checked; a fresh
		/// CRC is computed, and the caller's array is left unchanged.
		/// </summary>
		private void SendYmodemInitialPacket(byte stx, int packetNumber, int invertedPacketNumber, byte[] data, int dataSize, string path, MemoryStream mem, string filename, byte[] crc)
		{
			if (crc == null) {
				throw new ArgumentNullException("crc");
			}

			String fileSize = mem.Length.ToString();

			int t;

			for (t = 0; t < filename?.Length && filename.ToCharArray()[t] != 0; t++) {
				data[t] = (byte)filename.ToCharArray()[t];
			}

			data[t] = 0;
			int i;

			for (i = 0; i < fileSize.Length && fileSize.ToCharArray()[i] != 0; i++) {
				data[t + 1 + i] = (byte)fileSize.ToCharArray()[i];
			}

			data[t + 1 + i] = 0;

			for (int k = t + 1 + i + 1; k < dataSize; ++k) {
				data[k] = 0;
			}

			Crc16Ccitt crc16 = new Crc16Ccitt(InitialCrcValue.Zeros);
			crc = crc16.ComputeChecksumBytes(data);

			SendYmodemPacket(stx, packetNumber, invertedPacketNumber, data, dataSize, crc);
		}

		/// <summary>
		/// Same layout, but the name is the last segment of path and the size is fileStream.Length.
		/// </summary>
		private void SendYmodemInitialPacket(byte stx, int packetNumber, int invertedPacketNumber, byte[] data, int dataSize, string path, FileStream fileStream, byte[] crc)
		{
			if (crc == null) {
				throw new ArgumentNullException("crc");
			}

			String fileName = System.IO.Path.GetFileName(path);
			String fileSize = fileStream.Length.ToString();

			int t;

			for (t = 0; t < fileName?.Length && fileName.ToCharArray()[t] != 0; t++) {
				data[t] = (byte)fileName.ToCharArray()[t];
			}

			data[t] = 0;
			int i;

			for (i = 0; i < fileSize.Length && fileSize.ToCharArray()[i] != 0; i++) {
				data[t + 1 + i] = (byte)fileSize.ToCharArray()[i];
			}

			data[t + 1 + i] = 0;

			for (int k = t + 1 + i + 1; k < dataSize; ++k) {
				data[k] = 0;
			}

			Crc16Ccitt crc16 = new Crc16Ccitt(InitialCrcValue.Zeros);
			crc = crc16.ComputeChecksumBytes(data);

			SendYmodemPacket(stx, packetNumber, invertedPacketNumber, data, dataSize, crc);
		}

		/// <summary>
		/// Sends data as given with a freshly computed CRC; both callers pass a new zeroed buffer
		/// and number 0.
		/// </summary>
		private void SendYmodemClosingPacket(byte stx, int packetNumber, int invertedPacketNumber, byte[] data, int dataSize, byte[] crc)
		{
			if (crc == null) {
				throw new ArgumentNullException("crc");
			}

			Crc16Ccitt crc16 = new Crc16Ccitt(InitialCrcValue.Zeros);
			crc = crc16.ComputeChecksumBytes(data);
			SendYmodemPacket(stx, packetNumber, invertedPacketNumber, data, dataSize, crc);
		}

		/// <summary>
		/// Writes stx, the number and its inverse, each cut to its low byte, then dataSize bytes,
		/// then crc[1] before crc[0], which puts the high CRC byte first on little-endian hosts.
		/// Input is discarded first so the next ACK wait sees only replies to this block. The 100
		/// ms pause after each block adds to the total transfer time.
		/// </summary>
		private void SendYmodemPacket(byte stx, int packetNumber, int invertedPacketNumber, byte[] data, int dataSize, byte[] crc)
		{
			SerialPort.DiscardInBuffer();

			SerialPort.Write(new byte[] { stx }, 0, 1);
			SerialPort.Write(new byte[] { (byte)(packetNumber) }, 0, 1);
			SerialPort.Write(new byte[] { (byte)(invertedPacketNumber) }, 0, 1);
			SerialPort.Write(data, 0, dataSize);
			SerialPort.Write(crc, 1, 1);
			SerialPort.Write(crc, 0, 1);

			System.Threading.Thread.Sleep(100);
		}
	}
}
