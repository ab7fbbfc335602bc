-- Stock table of one store in the main database (SQL Server); {store_id} is the store's id,
-- as AppConst.StoreWhseSKUStockTb names it.
CREATE TABLE [dbo].[tb_whse_sku_stock_{store_id}] (
  id BIGINT IDENTITY(1,1) PRIMARY KEY,
  store_id BIGINT NOT NULL,
  whse_id BIGINT NOT NULL,
  area_id BIGINT NOT NULL,
  shelf_id BIGINT NOT NULL,
  specset NVARCHAR(200) NULL,
  product_id BIGINT NOT NULL,
  sku_id BIGINT NOT NULL,
  count DECIMAL(18,2) NOT NULL
);
