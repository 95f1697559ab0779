/*
 * Buffers incoming text and cuts it into messages: Write appends chunks, and each Parse call
 * returns at most one message or null, leaving the rest buffered for later calls. A message runs
 * from an optional start trigger through an end trigger. Without an end trigger, a message is
 * BufferSize characters, or all buffered text when BufferSize is 0. The start-found flag persists
 * across calls, so a start seen in one chunk still counts when the end arrives in a later chunk.
 */
using System;
using System.Windows.Forms;

namespace SerialNET
{
    internal class SerialParser
    {
        internal SerialParser()
        {
        }
        internal string Parse()
        {
            return m_parse_data();
        }
        internal void Write(string tmp_str)
        {
            if (tmp_str != null)
            {
                if (m_buf_string == null)
                    m_buf_string = tmp_str;
                else
                {
                    m_buf_string += tmp_str;
                    // Once the buffer passes 20480 characters it is dropped whole, not trimmed, so
                    // text that never completes a message cannot grow without bound.
                    if (m_buf_string.Length > 20 * 1024)
                        m_buf_string = null;
                }
            }
        }
        internal void Reset()
        {
            m_start_found = false;
            m_buf_string = null;
        }
        internal string StartTrigger
        {
            set
            {
                // An empty string turns the trigger off and is stored as null; setting the start
                // trigger also restarts the search for it.
                if (value == "")
                    m_start_trigger = null;
                else
                    m_start_trigger = value;
                m_start_found = false;
            }
            get
            {
                return m_start_trigger;
            }
        }
        internal string EndTrigger
        {
            set
            {
                if (value == "")
                    m_end_trigger = null;
                else
                    m_end_trigger = value;
            }
            get
            {
                return m_end_trigger;
            }
        }
        internal int BufferSize
        {
            set
            {
                // Outside 0-1024 the helper throws, so the assignment below never runs with a bad
                // value.
                if (value < 0 || value > 1024)
                    m_throw("BufferSize must be between 0 and 1024");
                m_buffer_size = value;
            }
            get
            {
                if (m_buf_string == null)
                    return 0;
                return m_buf_string.Length;
            }
        }
        private string m_parse_data()
        {
            if (m_buf_string == null)
                return null;
			int o_len = m_buf_string.Length;
            string ret_str = null;
			int trigger_len = 0;
            int idx = 0;
            if (m_start_trigger != null && m_start_found == false)
            {
                idx = m_buf_string.IndexOf(m_start_trigger);
                if (idx == -1)
                {
                    // Didn't find trigger, so remove
                    // all but enough characters at the end
                    // so that the next data can possibly complete
                    // the trigger
                    trigger_len = m_start_trigger.Length;
                    // Example: with trigger "$#" and buffer "abcde", only "de" is kept; a buffer
                    // no longer than the trigger is left as is.
                    if (o_len > trigger_len)
                        m_buf_string = m_buf_string.Substring(o_len - trigger_len, trigger_len);
                }
                else
                {
                    // Remove all characters before the start trigger
                    m_start_found = true;
                    m_buf_string = m_buf_string.Substring(idx);
                }
            }
            o_len = m_buf_string.Length;
            // While a start trigger is set but not yet found, no message is cut, even if the end
            // trigger is already buffered.
            if ((m_start_trigger == null) || (m_start_found == true))
            {
                if (m_end_trigger != null)
                {
                    if ((idx = m_buf_string.IndexOf(m_end_trigger)) != -1)
                    {
                        trigger_len = m_end_trigger.Length;
                        // The returned message keeps its end trigger. Example: buffer "$AB\r\nC"
                        // with end trigger "\r\n" yields "$AB\r\n" and keeps "C". The flag then
                        // clears, so the next message needs its own start trigger.
                        ret_str = m_buf_string.Substring(0, (idx + trigger_len));
                        m_buf_string = m_buf_string.Substring(idx + trigger_len);
                        m_start_found = false;
                    }
                }
                else
                {
                    if (o_len >= 1)
                    {
                        if (m_buffer_size == 0)
                        {
                            ret_str = m_buf_string;
                            m_buf_string = null;
                        }
                        else
                        {
                            // With fewer than BufferSize characters buffered, nothing is returned.
                            // Example: size 4 and buffer "ABCDEFG" yield "ABCD" and keep "EFG".
                            if (o_len >= m_buffer_size)
                            {
                                ret_str = m_buf_string.Substring(0, m_buffer_size);
                                m_buf_string = m_buf_string.Substring(m_buffer_size);
                            }
                        }
                    }
                }
            }
            return ret_str;
        }

        internal static string ByteArrayToString(byte[] byte_arr, int bytes_len)
        {
            char[] ca = new char[bytes_len];
            byte b = 0;
            for(int n=0; n<bytes_len; n++)
            {
                b = byte_arr[n];
                // A zero byte becomes character 256 rather than '\0', and StringToByteArray maps
                // 256 back to 0; other bytes keep their value, so 65 gives 'A'.
                ca[n] = (char)((b==0)?256:b);
            }
            return new String(ca);
        }
        
        internal static byte[] StringToByteArray(string str)
        {
            // A null string gives an empty array.
            int len = (str==null)?0:str.Length;
            int n;
            char[] ca = (str==null)?null:str.ToCharArray();
            byte[] byte_arr = new byte[len];
            char c = '\x0000';

            for(n=0;n<len;n++)
            {
                c = ca[n];
                byte_arr[n] =(byte)((c==256)?0:c);
            }
            return byte_arr;
        }

        private void m_throw(string msg)
        {
            throw new Exception(msg);
        }

        private string m_buf_string;
        private bool m_start_found;
        private string m_start_trigger;
        private string m_end_trigger;
        private int m_buffer_size;
    }
}
