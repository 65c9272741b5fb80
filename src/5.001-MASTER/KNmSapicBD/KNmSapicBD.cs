/*
 * Exposes a COM-visible object whose IKNmSapic and IAppServer members forward each call to a
 * sessionful WCF channel and turn failures into COMException for the COM caller. Set_Appserver
 * builds the channel from two values and keeps them, and ProgramLogin keeps its input, so
 * InicializaServer can rebuild the channel and log in again. On a CommunicationException or
 * TimeoutException, several methods call InicializaServer and repeat the request once, while
 * others only report the failure. Because COM inputs arrive as object, arrays are cast, and in
 * some methods DBNull becomes a one-element array holding an empty string. Dispose closes or
 * aborts the channel.
 */
using Midas;
using System;
using System.ServiceModel;
using System.Runtime.InteropServices;
using KactusDiscovery;

namespace KNmSapicBD
{
    /// <summary>
    /// COM clients create and bind to this class through the ProgId and Guid. AutoDual also exposes
    /// a class interface, so changing public members changes what early-bound clients see.
    /// </summary>
    [Guid("FB45A030-75D3-4828-9397-0779571DE007"), ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), ProgId("KNmSapicBD.KNmSapic")]
    public class KNmSapic : IKNmSapic, IAppServer, IDisposable
    {
        /// <summary>
        /// Some communication and timeout failures report this text after the exception type name,
        /// in place of the exception's own message.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// The channel is null until Set_Appserver runs. A call made before then fails inside its
        /// try block and reaches the COM caller as a COMException.
        /// </summary>
        private ServiceReference.IKNmSapicWCF com;
        /// <summary>
        /// Holds the last input passed to ProgramLogin, so InicializaServer can replay the login
        /// after rebuilding the channel.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Both fields receive the outputs of the replayed login in InicializaServer. g_Txterror
        /// becomes the COMException text when that login returns 1.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Both fields hold the arguments of the last Set_Appserver call, which InicializaServer
        /// reuses to rebuild the channel.
        /// </summary>
        private string g_valueA;
        private string g_valueB;

        /// <summary>
        /// The channel stays unset, so Set_Appserver must be called before any other member.
        /// </summary>
        public KNmSapic()
        {
        }

        //MIDAS
        
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object result;
            try
            {
                result = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null reply becomes DBNull.Value, so the COM caller gets a Null variant instead
                // of an empty reference.
                if (result == null)
                {
                    return DBNull.Value;
                }
                return result;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so this clause must stay
                // ahead of the next one. Otherwise service faults would trigger a reconnect and a
                // repeated call.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Rebuilds the channel, logs in again and repeats the call once with the same
                // arguments. An exception from this repeat leaves the method unwrapped, because
                // sibling catch clauses do not catch it.
                this.InicializaServer();
                result = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    return DBNull.Value;
                }
                return result;
            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                result = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    return DBNull.Value;
                }
                return result;
            }
            catch (Exception ex2)
            {
                // Any other exception keeps its type name, prefixed to the message with no
                // separator.
                throw new COMException(ex2.GetType().FullName + ex2.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }
            // The service always receives an array. DBNull is turned into "" and then wrapped,
            // giving {""}. A scalar 5 gives {5}. An object[] passes through as it is.
            if (Params is DBNull)
            {
                Params = "";
            }
            object[] array;
            if (Params is object[])
            {
                array = (object[])Params;
            }
            else
            {
                array = new object[1];
                array[0] = Params;
            }
            object result;
            try
            {
                result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref array, ref OwnerData);
                // The caller's Params comes back as an empty string, not as the array the service
                // received by ref.
                Params = "";
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Both communication and timeout failures are retried here, using the same array
                // and command text.
                this.InicializaServer();
                result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref array, ref OwnerData);
                Params = "";
            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref array, ref OwnerData);
                Params = "";
            }
            catch (Exception ex2)
            {
                throw new COMException(ex2.GetType().FullName + ex2.Message);
            }
            return result;
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] Datasin;
            // Any value other than DBNull is cast to object[]. A scalar throws
            // InvalidCastException here, before the try, so that error is not turned into a
            // COMException.
            if (!(Data is DBNull))
            {
                Datasin = (object[])Data;
            }
            else
            {
                Datasin = new object[1];
                Datasin[0] = "";
            }
            object result;
            try
            {
                result = this.com.AS_DataRequest(ProviderName, Datasin);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                result = this.com.AS_DataRequest(ProviderName, Datasin);
            }
            catch (TimeoutException ex2)
            {
                // Unlike AS_ApplyUpdates, a timeout here is not retried. The caller gets the type
                // name followed by Message.
                throw new COMException(ex2.GetType().FullName + this.Message);
            }
            catch (Exception ex3)
            {
                throw new COMException(ex3.GetType().FullName + ex3.Message);
            }
            return result;
        }

        public object AS_GetProviderNames()
        {
            object result;
            try
            {
                result = this.com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Only communication failures are retried here; timeouts are only reported.
                this.InicializaServer();
                result = this.com.AS_GetProviderNames();
            }
            catch (TimeoutException ex2)
            {
                throw new COMException(ex2.GetType().FullName + this.Message);
            }
            catch (Exception ex3)
            {
                throw new COMException(ex3.GetType().FullName + ex3.Message);
            }
            return result;
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            object result;
            try
            {
                result = this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Follows the same pattern: a reconnect and one repeat on communication failure,
                // and a report on timeout.
                this.InicializaServer();
                result = this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex2)
            {
                throw new COMException(ex2.GetType().FullName + this.Message);
            }
            catch (Exception ex3)
            {
                throw new COMException(ex3.GetType().FullName + ex3.Message);
            }
            return result;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            object result; 
            try
            {
                // Row is sent as received, without the DBNull mapping used for other inputs.
                result = this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                result = this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex2)
            {
                throw new COMException(ex2.GetType().FullName + this.Message);
            }
            catch (Exception ex3)
            {
                throw new COMException(ex3.GetType().FullName + ex3.Message);
            }
            return result;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                this.com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex2)
            {
                // There is no reconnect here. A communication failure is passed on with its own
                // message only.
                throw new COMException(ex2.Message);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + this.Message);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + ex4.Message);
            }
        }
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            int result;
            try
            {
                // The input is stored before the cast, so InicializaServer replays exactly what
                // the caller sent. The service's result is returned unchanged, and
                // InicializaServer treats 1 as a failed login.
                this.g_data_in = p_data_in;
                var Datasin = (object[])p_data_in;
                object[] datasout;
                result = this.com.ProgramLogin(Datasin, out datasout, out p_txtError);
                p_data_out = datasout;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex2)
            {
                // Communication and timeout failures do not throw. The caller gets 0, a boxed 0 in
                // p_data_out and the exception text in p_txtError. Because InicializaServer throws
                // only on 1, a re-login that fails this way still lets the repeated call go ahead.
                p_data_out = 0;
                p_txtError = ex2.Message;
                return 0;
            }
            catch (TimeoutException ex3)
            {
                p_data_out = 0;
                p_txtError = ex3.Message;
                return 0;
            }
            catch (Exception ex4)
            {
                // Other failures, including a non-array p_data_in, become a COMException that
                // carries only the message.
                throw new COMException(ex4.Message);
            }
            return result;
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] Datasin;
            // DBNull becomes {""}. Any other non-array value fails the cast before the try, so
            // that error is not wrapped.
            if (pDataIN is DBNull)
            {
                Datasin = new object[1];
                Datasin[0] = "";
            }
            else
            {
                Datasin = (object[])pDataIN;
            }
            int result;
            try
            {
                object[] datasout;
                result = this.com.Generic(Datasin, out datasout);
                pDataOUT = datasout;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex2)
            {
                // There is no reconnect here. Communication and timeout failures both report the
                // type name and Message.
                throw new COMException(ex2.GetType().FullName + this.Message);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + this.Message);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + ex4.Message);
            }
            return result;
        }

        public DateTime BuscarFechaServidor()
        {
            DateTime result;
            try
            {
                result = this.com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex2)
            {
                // In this method and the ones below it, failure texts join the type name and the
                // message with two spaces.
                throw new COMException(ex2.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + "  " + ex4.Message);
            }
            return result;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // Nothing is retried. Every failure becomes a COMException.
                this.com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex2)
            {
                throw new COMException(ex2.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + "  " + ex4.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast sits inside the try, so a non-array program list surfaces as a
                // COMException naming InvalidCastException.
                var arrPrograma = (object[])pArrPrograma;
                object[] datasout;
                this.com.BuscarPathProgramaArreglo(arrPrograma, pStParams, pStTipUsua, pStCodUsua, out datasout);
                pDataOUT = datasout;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex2)
            {
                throw new COMException(ex2.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + "  " + ex4.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            int result;
            try
            {
                // Like BuscarPathProgramaArreglo, a failed cast is caught by the last clause and
                // reported with its type name.
                var Datasin = (object[])pDataIN;
                result = this.com.GenerarRMT(Datasin);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex2)
            {
                throw new COMException(ex2.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + "  " + ex4.Message);
            }
            return result;
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // The input must already be an object[]. No DBNull mapping happens here.
                var datosin = (object[])pDataIN;
                this.com.AsignaEmpresa(datosin);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex2)
            {
                throw new COMException(ex2.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + "  " + ex4.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            int result;
            try
            {
                var Datasin = (object[])pDataIN;
                object[] datasout;
                result = this.com.EjecutarSQL(Datasin, out datasout, out pStError);
                pDataOUT = datasout;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // After InicializaServer, pDataIN is cast again because the try block's locals are
                // out of scope. The statement is then sent once more with the same input, and
                // pStError comes from this second call.
                this.InicializaServer();
                var Datasin = (object[])pDataIN;
                object[] datasout;
                result = this.com.EjecutarSQL(Datasin, out datasout, out pStError);
                pDataOUT = datasout;
            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                var Datasin = (object[])pDataIN;
                object[] datasout;
                result = this.com.EjecutarSQL(Datasin, out datasout, out pStError);
                pDataOUT = datasout;
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + "  " + ex4.Message);
            }
            return result;
        }

        /// <summary>
        /// Requires that Set_Appserver, and normally ProgramLogin, ran earlier, because both stored
        /// inputs are reused. It overwrites g_data_out and g_Txterror. A login result of 1 throws
        /// with the service's error text. A login that hits a communication or timeout failure
        /// returns 0 and does not throw.
        /// </summary>
        private void InicializaServer()
        {
            this.Set_Appserver(this.g_valueA, this.g_valueB);
            if (this.ProgramLogin(this.g_data_in, out this.g_data_out, out this.g_Txterror) == 1)
            {
                throw new COMException(this.g_Txterror);
            }
        }

        public void Set_Appserver(string valueA, string valueB)
        {
            // The values are stored before the channel is built, so InicializaServer can repeat
            // this exact setup. Each call replaces the current channel with a new one.
            this.g_valueA = valueA;
            this.g_valueB = valueB;
            this.com = new ServiceWrapper<ServiceReference.IKNmSapicWCF>(valueA, valueB).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }
        public void Dispose()
        {
            if (this.com != null)
            {
                // A WCF channel in the Faulted state throws on Close, so it is aborted instead. A
                // null channel, which means Set_Appserver was never called, needs nothing.
                if (((IClientChannel)this.com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)this.com).Abort();
                }
                else
                {
                    ((IClientChannel)this.com).Close();
                }
            }
        }
    }
}
