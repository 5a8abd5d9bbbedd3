/*
 * Sends Modbus RTU requests 03, 06 and 16 to one slave, one at a time under a semaphore. Bytes go
 * out through a write delegate or a port stream. Replies come in through readAnswer, are gathered
 * in Received and checked by CRC, and then complete the pending request's TaskCompletionSource,
 * which AsyncRequest awaits with a one-second timeout. Read values reach the module through
 * SetReg. Results are 1 or a ReadError code; the sync variants only start a request and leave the
 * outcome in GetStatusTransfer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TellaTra
{
    //=======================================================
    // MODBUS RTU мастер: запросы 03, 06, 16 к одному ведомому, разбор ответов
    //=======================================================
    public class ModBusRTU_Master
    {
        public delegate Task WriteHandler(byte[] data, CancellationToken cancellationToken);  // Отправка пачки байт в канал связи
        public delegate void SetRegHandler(ushort address, ushort value);                     // Пришло значение регистра
        public delegate void GetedErrorHandler(int Error);                                    // Ошибка обмена

        /// <summary>
        /// Errors passed to GetedErrorHandler and returned by the Async requests (1 is done).
        /// An exception reply is passed to GetedErrorHandler with its own Modbus code (1..4,
        /// 4 = slave device failure) and returned as Exception.
        /// </summary>
        public static class ReadError
        {
            public const int PortLost = -1;    // Поток порта закрыт
            public const int WriteError = -2;  // Запись в канал не прошла
            public const int TimeOut = -3;     // Нет ответа
            public const int Crc16 = -4;       // Неверная контрольная сумма
            public const int Cancelled = -5;   // Запрос отменен
            public const int Exception = -6;   // Ответ-исключение
        }

        // Ответ, передаваемый модулю
        public class MBResponse
        {
            /// <summary>
            /// Stays ERROR while a reply is incomplete, rejected or unmatched; readAnswer sets it
            /// only for a good frame.
            /// </summary>
            public DataManagerClass.Command_MB Command = DataManagerClass.Command_MB.ERROR;
            public ushort StartAddress;
            public ushort NumRegs;
        }

        // Ожидающий ответа запрос
        class Request
        {
            public byte Function;
            public ushort StartAddress;
            public ushort NumRegs;
            /// <summary>
            /// RunContinuationsAsynchronously keeps the awaiting AsyncRequest from resuming inline
            /// inside TrySetResult on the thread that calls readAnswer.
            /// </summary>
            public TaskCompletionSource<int> Answer = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Counted after the write. The delay uses the request's token, so cancelling ends the wait
        /// early.
        /// </summary>
        private const int AnswerTimeoutMs = 1000;   // Время ожидания ответа

        /// <summary>
        /// Its token drives the fire-and-forget requests; Close cancels it.
        /// </summary>
        public CancellationTokenSource cancellationTokenSource;

        private readonly byte SlaveAddress;
        private readonly WriteHandler Write;
        private readonly Stream PortStream;
        private readonly SetRegHandler SetReg;
        private readonly GetedErrorHandler GetedError;

        private readonly SemaphoreSlim RequestLock = new SemaphoreSlim(1, 1);   // Один запрос в линии
        private readonly List<byte> Received = new List<byte>();                // Собираемый ответ
        /// <summary>
        /// The request whose reply is being collected. It is set and cleared under the Received
        /// lock, and readAnswer reads it under the same lock.
        /// </summary>
        private Request Pending;
        /// <summary>
        /// Starts at 1, so GetStatusTransfer reports done before any request has been made.
        /// </summary>
        private int StatusTransfer = 1;

        //Для Bluetooth и TCP/IP: байты уходят через WriteHandler, ответы приносит readAnswer
        public ModBusRTU_Master(byte SlaveAddress_in, WriteHandler Write_in, SetRegHandler SetReg_in, CancellationTokenSource cancellationTokenSource_in, GetedErrorHandler GetedError_in)
        {
            SlaveAddress = SlaveAddress_in;
            Write = Write_in;
            SetReg = SetReg_in;
            cancellationTokenSource = cancellationTokenSource_in;
            GetedError = GetedError_in;
        }

        //Для COM порта: запись и чтение идут через поток порта
        public ModBusRTU_Master(byte SlaveAddress_in, Stream PortStream_in, SetRegHandler SetReg_in, CancellationTokenSource cancellationTokenSource_in, GetedErrorHandler GetedError_in)
            : this(SlaveAddress_in, (WriteHandler)null, SetReg_in, cancellationTokenSource_in, GetedError_in)
        {
            // Write stays null in this constructor, which makes AsyncRequest send through
            // PortStream.
            PortStream = PortStream_in;
        }

        public void Close()
        {
            cancellationTokenSource?.Cancel();
            // Completing the pending request lets its AsyncRequest return Cancelled at once
            // instead of waiting out the timeout.
            Pending?.Answer.TrySetResult(ReadError.Cancelled);
        }

        // Чтение из потока порта: -1, если порт потерян
        public async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            try
            {
                // A zero-byte read means the stream has ended and is reported as -1, like any read
                // failure; cancellation returns 0 instead.
                int Count = await PortStream.ReadAsync(buffer, offset, count, token);
                return Count > 0 ? Count : -1;
            }
            catch (OperationCanceledException)
            {
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        #region "Запросы"
        public Task<int> AsyncReadHoldingRegS(CancellationToken token, ushort StartAddress, ushort NumRegs)
        {
            // The frame carries the register count, and the count is recorded so readAnswer knows
            // how many registers to expect.
            return AsyncRequest(token, 0x03, StartAddress, NumRegs, Frame(0x03, StartAddress, NumRegs));
        }

        public Task<int> AsyncForceSingleReg(CancellationToken token, ushort Address, ushort Value)
        {
            // The value takes the count's place in the frame, while the request records 1
            // register.
            return AsyncRequest(token, 0x06, Address, 1, Frame(0x06, Address, Value));
        }

        public Task<int> AsyncForceMultipleReg(CancellationToken token, ushort StartAddress, ushort NumRegs, ushort[] Values)
        {
            // The frame carries the count followed by a byte count and the values.
            return AsyncRequest(token, 0x10, StartAddress, NumRegs, Frame(0x10, StartAddress, NumRegs, Values));
        }

        // Те же запросы без ожидания; итог - в GetStatusTransfer
        public int ReadHoldingRegS(ushort StartAddress, ushort NumRegs)
        {
            // Returns 1 as soon as the request is started, not when it is done. It may wait on the
            // semaphore behind a running request, and its final result is visible only through
            // GetStatusTransfer.
            _ = AsyncReadHoldingRegS(cancellationTokenSource.Token, StartAddress, NumRegs);
            return 1;
        }

        public int ForceSingleReg(ushort Address, ushort Value)
        {
            _ = AsyncForceSingleReg(cancellationTokenSource.Token, Address, Value);
            return 1;
        }

        public int ForceMultipleReg(ushort StartAddress, ushort NumRegs, ushort[] Values)
        {
            _ = AsyncForceMultipleReg(cancellationTokenSource.Token, StartAddress, NumRegs, Values);
            return 1;
        }

        // Состояние последней передачи: 0 - идет, 1 - выполнена, иначе ошибка ReadError
        public int GetStatusTransfer()
        {
            return StatusTransfer;
        }

        private async Task<int> AsyncRequest(CancellationToken token, byte Function, ushort StartAddress, ushort NumRegs, byte[] Data)
        {
            try
            {
                // Only one request uses the line at a time.
                await RequestLock.WaitAsync(token);
            }
            catch (OperationCanceledException)
            {
                // Returns before StatusTransfer changes, so GetStatusTransfer keeps the previous
                // result.
                return ReadError.Cancelled;
            }

            int Result;
            Request request = new Request { Function = Function, StartAddress = StartAddress, NumRegs = NumRegs };
            try
            {
                // Clearing stale bytes and setting Pending together under the lock means
                // readAnswer never matches old bytes to this request.
                lock (Received)
                {
                    Received.Clear();
                    Pending = request;
                }
                // 0 marks a transfer in progress for GetStatusTransfer.
                StatusTransfer = 0;

                try
                {
                    if (Write != null) await Write(Data, token);
                    else await PortStream.WriteAsync(Data, 0, Data.Length, token);
                }
                catch (OperationCanceledException)
                {
                    // A failed write completes the answer itself, so the WhenAny below returns at
                    // once with that code.
                    request.Answer.TrySetResult(ReadError.Cancelled);
                }
                catch
                {
                    request.Answer.TrySetResult(ReadError.WriteError);
                    GetedError?.Invoke(ReadError.WriteError);
                }

                // If the token is cancelled the delay ends early as canceled, and the
                // IsCancellationRequested branch reports that as Cancelled rather than a timeout.
                Task TimeOut = Task.Delay(AnswerTimeoutMs, token);
                if (await Task.WhenAny(request.Answer.Task, TimeOut) == request.Answer.Task)
                {
                    // The task has already completed, so Result does not block.
                    Result = request.Answer.Task.Result;
                }
                else if (token.IsCancellationRequested)
                {
                    Result = ReadError.Cancelled;
                }
                else
                {
                    Result = ReadError.TimeOut;
                    GetedError?.Invoke(ReadError.TimeOut);
                }
            }
            finally
            {
                // Pending is cleared only if it still holds this request; the semaphore is then
                // released for the next queued request.
                lock (Received)
                {
                    if (Pending == request) Pending = null;
                }
                RequestLock.Release();
            }
            StatusTransfer = Result;
            return Result;
        }

        // Кадр запроса: адрес, функция, регистр, значение или количество, [данные], CRC
        private byte[] Frame(byte Function, ushort Address, ushort Value, ushort[] Values = null)
        {
            // For 0x10, Value is the register count, and the frame gains a byte count plus two
            // bytes per value: 2 registers give 8 + 5 = 13 bytes.
            int DataLength = Values == null ? 0 : 1 + Value * 2;
            byte[] frame = new byte[8 + DataLength];
            // Slave and function come first, then address and value big-endian. For example,
            // reading 11 registers at 250 gives slave, 0x03, 0x00, 0xFA, 0x00, 0x0B and two CRC
            // bytes.
            frame[0] = SlaveAddress;
            frame[1] = Function;
            frame[2] = (byte)(Address >> 8);
            frame[3] = (byte)Address;
            frame[4] = (byte)(Value >> 8);
            frame[5] = (byte)Value;
            if (Values != null)
            {
                frame[6] = (byte)(Value * 2);
                for (int i = 0; i < Value; i++)
                {
                    frame[7 + i * 2] = (byte)(Values[i] >> 8);
                    frame[8 + i * 2] = (byte)Values[i];
                }
            }
            // The CRC covers every byte except the last two and is stored low byte first.
            ushort crc = Crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }
        #endregion

        #region "Ответы"
        /// <summary>
        /// Takes the bytes as they come from the link; a reply split across calls is put together
        /// before it is parsed. A finished 03 reply gives each register to SetRegHandler.
        /// </summary>
        public MBResponse readAnswer(byte[] data, int count)
        {
            MBResponse Response = new MBResponse();
            Request request;
            byte[] frame;

            lock (Received)
            {
                // Pending is read under the same lock that AsyncRequest uses when it sets it.
                request = Pending;
                // Ответ без запроса отбрасывается
                if (request == null) return Response;

                // Bytes are appended as they arrive, so a reply split across several calls builds
                // up here.
                for (int i = 0; i < count; i++) Received.Add(data[i]);

                int Length = AnswerLength(request);
                // An empty ERROR response is returned while the reply is incomplete or its start
                // was rejected. Bytes beyond the expected length are dropped when the frame is
                // taken.
                if (Length == 0 || Received.Count < Length) return Response;

                frame = Received.GetRange(0, Length).ToArray();
                Received.Clear();
            }

            // Checked outside the lock; the trailing CRC bytes are read low byte first, matching
            // Frame.
            if (Crc16(frame, frame.Length - 2) != (ushort)(frame[frame.Length - 2] | (frame[frame.Length - 1] << 8)))
            {
                request.Answer.TrySetResult(ReadError.Crc16);
                GetedError?.Invoke(ReadError.Crc16);
                return Response;
            }

            // The high bit of the function byte marks an exception reply. Its third byte, the
            // exception code, goes to GetedError, while the request itself returns Exception.
            if ((frame[1] & 0x80) != 0)
            {
                request.Answer.TrySetResult(ReadError.Exception);
                GetedError?.Invoke(frame[2]);
                return Response;
            }

            if (request.Function == 0x03)
            {
                // Register i is big-endian at bytes 3 + 2i and 4 + 2i, after slave, function and
                // byte count. For example, 0x12 then 0x34 gives 0x1234 for StartAddress + i.
                for (int i = 0; i < request.NumRegs; i++)
                {
                    SetReg?.Invoke((ushort)(request.StartAddress + i), (ushort)((frame[3 + i * 2] << 8) | frame[4 + i * 2]));
                }
                Response.Command = DataManagerClass.Command_MB.READ_REGS;
            }
            else
            {
                Response.Command = request.Function == 0x06 ? DataManagerClass.Command_MB.WRITE_REG : DataManagerClass.Command_MB.WRITE_REGS;
            }
            Response.StartAddress = request.StartAddress;
            Response.NumRegs = request.NumRegs;

            // Completed last, so SetReg has run for every register before AsyncRequest resumes.
            request.Answer.TrySetResult(1);
            return Response;
        }

        // Ожидаемая длина ответа; 0 - начало не от нашего ведомого, буфер сбрасывается
        private int AnswerLength(Request request)
        {
            // With fewer than 3 bytes, int.MaxValue keeps readAnswer waiting.
            if (Received.Count < 3) return int.MaxValue;
            // Masking with 0x7F lets an exception reply to the same function still match.
            if (Received[0] != SlaveAddress || (Received[1] & 0x7F) != request.Function)
            {
                Received.Clear();
                return 0;
            }
            // An exception reply is slave, function, code and two CRC bytes.
            if ((Received[1] & 0x80) != 0) return 5;
            // A read reply is slave, function, byte count, two bytes per register and CRC, so 11
            // registers give 27 bytes.
            if (request.Function == 0x03) return 5 + request.NumRegs * 2;
            // Write replies are 8 bytes: slave, function, address, value or count, and CRC.
            return 8;
        }

        // CRC-16 MODBUS: полином 0xA001, начальное значение 0xFFFF
        public static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                // Each byte is XORed into the low bits, then eight right shifts apply 0xA001
                // whenever the bit shifted out is 1.
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
                }
            }
            return crc;
        }
        #endregion
    }
}
