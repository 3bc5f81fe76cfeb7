// Stand-in for nopCommerce: Nop.Web.Controllers.HomeController (the home page, here the published products with an
// "Add to cart" button and links to the host pages).
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Web.Framework.Controllers;

namespace Nop.Web.Controllers;

public partial class HomeController : BaseController
{
    private readonly IRepository<Product> _productRepository;

    public HomeController(IRepository<Product> productRepository)
    {
        _productRepository = productRepository;
    }

    public virtual async Task<IActionResult> Index()
    {
        var products = await _productRepository.GetAllAsync(query => query.Where(product => product.Published && !product.Deleted));

        return View("~/Views/Home/Index.cshtml", products);
    }
}
