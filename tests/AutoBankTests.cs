/*
 * Runs the HUD's Donate dialog against an AutoBankServer on a local port. Every web request
 * reaches that server through the default proxy. The dialog must draw the bank name, account
 * number, transfer code, the default amount and a QR texture of the server's size. The amount and
 * copy buttons must reach the server or the clipboard. A credit made on the server must be
 * reported by the check button, both in the dialog and on the game's info line. The finally block
 * closes modals and stops the server, so neither outlives a failed assertion.
 */
using System;
using System.Linq;
using System.Net;
using AutoBank;
using Game1;
using UnityEngine;
using Xunit;
using static LordeTec.Tests.Host;

namespace LordeTec.Tests
{
    public class AutoBankTests
    {
        [Fact]
        public void Donate_shows_the_bank_and_its_QR_and_a_credit_from_the_stand_in_server()
        {
            Reset().cName = "Goku";
            Rms.saveRMSString("acc", "user1");
            // The expected code is worked out from the saved account name and the character name,
            // the same two values the info request carries.
            string code = AutoBankServer.TransferCode("user1", "Goku");
            var bank = new AutoBankServer();
            bank.Start(0);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + bank.Port);
            try
            {
                Tap("Donate");
                var g = WaitFor(f => Has(f, "Ngân hàng: " + AutoBankServer.BankName) && GUI.drawn.Any(d => d.texture.width == AutoBankServer.QrSize));
                // With no amount button tapped yet, the dialog shows 50000; N0 groups digits by
                // the current culture, so the expected strings are built the same way.
                Assert.True(Has(g, "STK: " + AutoBankServer.AccountNo) && Has(g, code) && Has(g, "Số tiền: " + 50000.ToString("N0") + " VNĐ"));
                Assert.Contains("action=info&char_name=Goku&username=user1", bank.Requests);

                Tap("200K");
                WaitFor(f => bank.Requests.Contains("action=qr&amount=200000&code=" + code));
                Tap("Copy STK");
                Assert.Equal(AutoBankServer.AccountNo, GUIUtility.systemCopyBuffer);
                Tap("Copy Nội Dung");
                Assert.Equal(code, GUIUtility.systemCopyBuffer);
                Tap("Web");
                Assert.Equal("http://game-server.example/app/nap-ngoc.php", Application.openedURL);

                bank.Credit(code, 50000, "TX1");
                Tap(Text(WaitFor(f => Has(f, "Kiểm Tra Ngay")), "Kiểm Tra Ngay"));
                WaitFor(f => Has(f, "NẠP THÀNH CÔNG +" + 50000.ToString("N0") + " VNĐ!") && LastNotice != null);
                // The notice reaches the game's info line on the thread that paints, not the poll's.
                Assert.Equal("AUTO BANK: Nạp thành công +" + 50000.ToString("N0") + " VNĐ!", LastNotice);
                Assert.Equal(Environment.CurrentManagedThreadId, GameScr.info1.noticeThreads.Last());
                Tap(2, 400);
                Assert.False(ValrolioHud.IsAnyModalOpen());
            }
            finally
            {
                ValrolioHud.CloseAllModals();
                bank.Stop();
            }
        }
    }
}
