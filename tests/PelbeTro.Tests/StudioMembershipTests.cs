using PelbeTro.Service;
using PelbeTro.Service.Membership;
using QRCoder;
using Xunit;

namespace PelbeTro.Tests;

/// <summary>Membership status, products and a payment order against the studio stand-in.</summary>
[Collection("studio")]
public class StudioMembershipTests(StudioServerFixture studio)
{
    [Fact]
    public async Task Membership_StatusIsNotVipAndProductsListPerCategory()
    {
        var token = (await studio.SignInAsync("13900000020")).AccessToken!;

        var status = await new MembershipApi().GetCurrentStatusAsync(token);
        var products = new MembershipProductService();
        var categories = await products.GetCategoriesAsync(token);
        var list = await products.GetProductsAsync(categories[0].Id, token);
        var detail = await products.GetProductDetailAsync(list[0].Id, token);

        Assert.False(status.IsVip);
        Assert.All(list, p => Assert.Equal(categories[0].Id, p.CategoryId));
        Assert.Equal(list[0].ProductName, detail!.ProductName);
    }

    [Fact]
    public async Task Membership_UnknownTokenIsUnauthorized()
    {
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new MembershipApi().GetCurrentStatusAsync("expired-token"));
        var ex = await Assert.ThrowsAsync<MembershipApiException>(() => new MembershipProductService().GetCategoriesAsync("expired-token"));
        Assert.Equal(401, ex.StatusCode);
    }

    [Fact]
    public async Task Payment_OrderQrStaysUnpaidUntilMarkedPaid()
    {
        var token = (await studio.SignInAsync("13900000021")).AccessToken!;
        var product = (await new MembershipProductService().GetProductsAsync(1, token))[0];
        var payment = new PaymentApiService();

        var order = await payment.CreateOrderAsync(product.Id);
        // The method is requested as weixin, and the reply is expected to name it WECHAT.
        var qr = await payment.CreateQrPayAsync(order.Data!.OrderNo, "weixin");
        using var generator = new QRCodeGenerator();
        // Encoding the returned URL proves it fits in a QR code; ModuleMatrix.Count below is the
        // symbol's row count.
        using var data = generator.CreateQrCode(qr.Data!.QrCodeUrl, QRCodeGenerator.ECCLevel.Q);
        var unpaid = await payment.QueryOrderAsync(order.Data.OrderNo);
        Assert.True(studio.MarkOrderPaid(order.Data.OrderNo));
        var paid = await payment.QueryOrderAsync(order.Data.OrderNo);

        Assert.Equal(product.CurrentPrice, order.Data.PayAmount);
        Assert.Equal("WECHAT", qr.Data.PaymentMethod);
        Assert.True(data.ModuleMatrix.Count > 20);
        Assert.Equal(0, unpaid.Data!.PayStatus);
        Assert.Equal(1, paid.Data!.PayStatus);
    }

    [Fact]
    public void Product_DetailArrayWithObjectElements_KeepsItsStrings()
    {
        // The detail array mixes an object and a string, and only string elements become benefit
        // items, so the tip object is dropped.
        var product = new PelbeTro.Models.MembershipProduct { DetailInfo = "[{\"tip\":\"高清\"},\"无广告\"]" };

        Assert.Equal(new[] { "无广告" }, product.BenefitItems);
    }
}
