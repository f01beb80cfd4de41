/*
 * Sends a report mail with a fixed sender and recipient through one SmtpClient and retries on
 * failure. AnsySendDefaultMail sends synchronously; on an SmtpException it waits five seconds and
 * calls itself again, up to MaxTryCount retries, with TryTimes shared across calls and reset after
 * success or after the last retry. The SendCompleted handler holds a second retry path for
 * asynchronous sends that takes subject and body from a MailData user state. Dispose releases the
 * client.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Threading;
using System.Resources;

namespace MelteRel.Net
{
    public class SmtpMail : IDisposable
    {
        /// <summary>
        /// 尝试发送的次数.
        /// </summary>
        const int MaxTryCount = 10;
        /// <summary>
        /// 已经尝试发送的次数.
        /// </summary>
        int TryTimes = 0;
        /// <summary>
        /// 平台默认的目的邮箱地址.
        /// </summary>
        string DefaultToAddress = "reports@mail.example";
        /// <summary>
        /// 平台默认的发送邮箱地址.
        /// </summary>
        string DefaultFromAddress = "reports@mail.example";
        
        /// <summary>
        /// True while Send runs; a call made meanwhile, e.g. from another thread, returns without
        /// sending.
        /// </summary>
        bool IsSending = false;
        /// <summary>
        /// Set true after a successful send and not cleared here, so it stays true after later
        /// failures.
        /// </summary>
        private bool mSendSuccess = false;
        
        /// <summary>
        /// Smtp邮件客户端.
        /// </summary>
        SmtpClient mClient = new SmtpClient("smtp.sohu.com");
        
        public SmtpMail()
        {
            mClient.DeliveryMethod = SmtpDeliveryMethod.Network;
            mClient.Credentials = new NetworkCredential("YOUR_SMTP_USER", "YOUR_SMTP_PASSWORD");
            
            // 添加T发送完成的事件
            mClient.SendCompleted += new SendCompletedEventHandler(DefaultSmtpClient_SendCompleted);
        }
        
        /// <summary>
        /// Sends through the given mail server instead of the default one.
        /// </summary>
        /// <param name="host">Host name or address of the SMTP server.</param>
        /// <param name="port">Port of the SMTP server.</param>
        public SmtpMail(string host, int port)
            : this()
        {
            // Replaces the host and port set by the base constructor; credentials and the
            // completion handler stay as set there.
            mClient.Host = host;
            mClient.Port = port;
        }
        
        public bool SendSuccessed 
        {
            get { return mSendSuccess; }
        }
        
        private void DefaultSmtpClient_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // 将IsSending设置为False,可以进行下一次发送.
            if (IsSending)
                IsSending = false;
            // A cancelled send is not retried and TryTimes keeps its value.
            if (e.Cancelled)
            {
                Debug.WriteLine("Send has canceled.");
            }
            else if (e.Error != null && TryTimes < SmtpMail.MaxTryCount)
            {
                // Retries only while TryTimes is below MaxTryCount; the 3-second sleep blocks the
                // thread that raised SendCompleted.
                if (!(e.Error is SmtpException))
                    Debug.WriteLine(e.Error.Message);
                
                // 尝试再次发送时,等的时间.
                System.Threading.Thread.Sleep(3000);
                // 得到邮件主题和正文.
                MailData data = (MailData)e.UserState;
                
                // 设置TryTimes
                TryTimes++;
                // 再次使用默认信箱发送邮件.
                this.AnsySendDefaultMail(data.Subject, data.Body);
            }
            else
            {
                // Both success and an error after the retries are used up end here and reset the
                // count.
                TryTimes = 0;
                Debug.WriteLine("发送成功。");
            }
        }

        /// <summary>
        /// 发送邮件
        /// </summary>
        /// <param name="subject">邮件主题</param>
        /// <param name="body">邮件正文</param>
        public void AnsySendDefaultMail(string subject, string body)
        {
            // An empty subject or body, or a send in progress, makes the call do nothing, and no
            // exception tells the caller.
            if (IsSending || string.IsNullOrEmpty(subject)
                || string.IsNullOrEmpty(body))
                return;

            // Each recursive retry below builds its own message; this one is disposed when the
            // call returns.
            using (MailMessage msg = new MailMessage(DefaultFromAddress,
                DefaultToAddress, subject, body))
            {
                try
                {
                    IsSending = true;
                    mClient.Send(msg);
                    IsSending = false;
                    mSendSuccess = true;
                    TryTimes = 0;
                    Debug.WriteLine("Send mail successed.");
                }
                catch (SmtpException ex)
                {
                    // Cleared here because Send threw before the line after it ran; otherwise the
                    // retry would be refused by the IsSending check.
                    IsSending = false;
                    Debug.WriteLine("Send report error : " + ex.StatusCode.ToString());

                    //如果没有达到最大重试次数,则递归调用.
                    if (TryTimes < SmtpMail.MaxTryCount)
                    {
                        // Example: with MaxTryCount 10 a mail that always fails is tried 11 times
                        // with 5-second waits between, about 50 seconds, before TryTimes goes back
                        // to 0.
                        TryTimes++;
                        // 如果发生了异常,则等待5秒后,再次尝试发送.
                        System.Threading.Thread.Sleep(5000);
                        AnsySendDefaultMail(subject, body); 
                    }
                    else
                        TryTimes = 0;
                }
            }
        }

        public void Dispose()
        {
            if (mClient != null)
            {
                // The client is cancelled, disposed and dropped only when no send is running;
                // otherwise it is kept.
                if (!IsSending)
                {
                    // Mono throws here when no asynchronous send is running; the .NET Framework
                    // returns quietly, and so does this.
                    try
                    {
                        mClient.SendAsyncCancel();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    mClient.Dispose();
                    mClient = null;
                }
            }
        }

        /// <summary>
        /// Subject and body carried as the user state of an asynchronous send, read back by the
        /// completion handler for a retry.
        /// </summary>
        private struct MailData
        {
            public string Subject;
            public string Body;
            public MailData(string subject, string body)
            {
                this.Subject = subject;
                this.Body = body;
            }
        }
    }
}
