-- Main database of a tenant (SQL Server): the tables, views and procedure the library uses.
-- The stock table of each store (AppConst.StoreWhseSKUStockTb) is in main.store_stock.sqlserver.sql.
CREATE TABLE [dbo].[tb_mbr_card_user] (
  id BIGINT IDENTITY(1,1) PRIMARY KEY,
  user_id BIGINT NOT NULL,
  balance DECIMAL(18,2) NOT NULL DEFAULT 0
);
CREATE TABLE [dbo].[tb_user_funds_flow] (
  id BIGINT IDENTITY(1,1) PRIMARY KEY,
  user_id BIGINT NOT NULL,
  amount DECIMAL(18,2) NOT NULL,
  trade_type INT NOT NULL,
  balance DECIMAL(18,2) NOT NULL,
  biz_type INT NOT NULL,
  biz_id BIGINT NOT NULL,
  serial_no NVARCHAR(50) NULL,
  trade_no NVARCHAR(100) NULL,
  order_no NVARCHAR(100) NULL,
  pay_method INT NOT NULL,
  is_freeze BIT NOT NULL,
  is_enable BIT NOT NULL,
  trade_source INT NOT NULL,
  created_date DATETIME NOT NULL,
  store_id BIGINT NOT NULL
);
CREATE TABLE [dbo].[tb_user_trade_record] (
  id BIGINT IDENTITY(1,1) PRIMARY KEY,
  user_id BIGINT NOT NULL,
  flow_id BIGINT NOT NULL,
  order_no NVARCHAR(100) NULL,
  serial_no NVARCHAR(50) NULL,
  amount DECIMAL(18,2) NOT NULL,
  trade_type INT NOT NULL,
  biz_type INT NOT NULL,
  pay_method INT NOT NULL,
  content NVARCHAR(500) NULL,
  created_date DATETIME NOT NULL,
  cert_img_path NVARCHAR(500) NULL
);
CREATE TABLE [dbo].[tb_whse_trans_sku_stock] (
  id BIGINT IDENTITY(1,1) PRIMARY KEY,
  store_id BIGINT NOT NULL,
  sku_id BIGINT NOT NULL,
  whse_id BIGINT NOT NULL,
  area_id BIGINT NOT NULL,
  shelf_id BIGINT NOT NULL,
  count DECIMAL(18,2) NOT NULL
);
CREATE TABLE [dbo].[tb_whse] (
  id BIGINT IDENTITY(1,1) PRIMARY KEY,
  store_id BIGINT NOT NULL,
  is_default_use BIT NOT NULL
);
CREATE TABLE [dbo].[tb_whse_area] (
  id BIGINT IDENTITY(1,1) PRIMARY KEY,
  store_id BIGINT NOT NULL,
  is_default_use BIT NOT NULL
);
CREATE TABLE [dbo].[tb_whse_area_shelf] (
  id BIGINT IDENTITY(1,1) PRIMARY KEY,
  store_id BIGINT NOT NULL,
  is_default_use BIT NOT NULL
);
CREATE TABLE [dbo].[tb_store_order_follow] (
  id BIGINT IDENTITY(1,1) PRIMARY KEY,
  store_id BIGINT NOT NULL,
  sku_id BIGINT NOT NULL,
  order_status INT NOT NULL,
  wholesale_id BIGINT NULL,
  allocation_rec_total_count INT NULL,
  pur_order_follow_rec_total_count INT NULL,
  store_delivery_count INT NULL,
  created_date DATETIME NOT NULL
);
CREATE TABLE [dbo].[tb_whse_stockallot_details] (
  id BIGINT IDENTITY(1,1) PRIMARY KEY,
  stockallot_id BIGINT NOT NULL,
  out_store_id BIGINT NOT NULL,
  out_whse_id BIGINT NOT NULL,
  area_id BIGINT NOT NULL,
  shelf_id BIGINT NOT NULL,
  sku_id BIGINT NOT NULL,
  count INT NOT NULL,
  stock_status INT NOT NULL,
  invalid INT NOT NULL,
  status INT NOT NULL
);
CREATE TABLE [dbo].[tb_whse_biz_out_in_details] (
  id BIGINT IDENTITY(1,1) PRIMARY KEY,
  biz_out_in_id BIGINT NOT NULL,
  out_store_id BIGINT NOT NULL,
  out_whse_id BIGINT NOT NULL,
  area_id BIGINT NOT NULL,
  shelf_id BIGINT NOT NULL,
  sku_id BIGINT NOT NULL,
  count INT NOT NULL,
  invalid INT NOT NULL,
  status INT NOT NULL
);
CREATE TABLE [dbo].[tb_pur_ret_order_details] (
  id BIGINT IDENTITY(1,1) PRIMARY KEY,
  ret_order_id BIGINT NOT NULL,
  store_id BIGINT NOT NULL,
  whse_id BIGINT NOT NULL,
  area_id BIGINT NOT NULL,
  shelf_id BIGINT NOT NULL,
  sku_id BIGINT NOT NULL,
  count INT NOT NULL,
  status INT NOT NULL
);
CREATE TABLE [dbo].[tb_whse_stock_change_log] (
  id BIGINT IDENTITY(1,1) PRIMARY KEY,
  store_id BIGINT NOT NULL,
  source_biz_no NVARCHAR(100) NULL,
  source_biz_type INT NOT NULL,
  source_biz_name NVARCHAR(100) NULL,
  change_content NVARCHAR(MAX) NULL,
  is_changed BIT NOT NULL,
  create_time DATETIME NOT NULL,
  remark NVARCHAR(500) NULL
);
CREATE TABLE [dbo].[tb_sys_job] (
  id BIGINT IDENTITY(1,1) PRIMARY KEY,
  name NVARCHAR(200) NOT NULL,
  class_full_name NVARCHAR(300) NOT NULL
);
CREATE TABLE [dbo].[tb_logs_job] (
  id BIGINT IDENTITY(1,1) PRIMARY KEY,
  sys_job_id BIGINT NULL,
  execute_status INT NULL,
  content NVARCHAR(MAX) NOT NULL,
  created_date DATETIME NOT NULL
);
CREATE TABLE [dbo].[tb_sto_pay_log] (
  id BIGINT IDENTITY(1,1) PRIMARY KEY,
  store_id BIGINT NOT NULL,
  merchant_code NVARCHAR(100) NOT NULL,
  terminal_code NVARCHAR(100) NOT NULL,
  provider_terminal_code NVARCHAR(100) NOT NULL,
  pay_amount INT NOT NULL,
  pay_code NVARCHAR(100) NULL,
  pay_biz_no NVARCHAR(100) NULL,
  source_biz_no NVARCHAR(100) NOT NULL,
  source_biz_remark NVARCHAR(500) NOT NULL,
  extern_param NVARCHAR(MAX) NOT NULL,
  transaction_id NVARCHAR(100) NOT NULL,
  third_party_name NVARCHAR(100) NULL,
  thirdparty_order_id NVARCHAR(100) NULL,
  thirdparty_pay_info NVARCHAR(MAX) NULL,
  thirdparty_buyer_id NVARCHAR(100) NULL,
  thirdparty_buyer_name NVARCHAR(100) NULL,
  create_time DATETIME NOT NULL,
  status INT NOT NULL,
  update_time DATETIME NULL,
  reason NVARCHAR(500) NULL
);
CREATE TABLE [dbo].[tb_sto_pay_refund_log] (
  id BIGINT IDENTITY(1,1) PRIMARY KEY,
  store_id BIGINT NOT NULL,
  pay_log_id BIGINT NOT NULL,
  serial_number NVARCHAR(50) NOT NULL,
  refund_remark NVARCHAR(50) NOT NULL,
  refund_amount INT NOT NULL,
  transaction_id NVARCHAR(100) NULL,
  create_time DATETIME NOT NULL,
  update_time DATETIME NULL,
  refund_status INT NOT NULL,
  reason NVARCHAR(500) NULL
);
GO
CREATE VIEW [dbo].[v_whse_stockallot_details] AS SELECT * FROM [dbo].[tb_whse_stockallot_details];
GO
CREATE VIEW [dbo].[v_whse_biz_out_in_details] AS SELECT * FROM [dbo].[tb_whse_biz_out_in_details];
GO
CREATE VIEW [dbo].[v_pur_ret_order_details] AS SELECT * FROM [dbo].[tb_pur_ret_order_details];
GO
CREATE PROCEDURE [dbo].[p_member_account] @userId BIGINT
AS
SELECT balance AS amount FROM [dbo].[tb_mbr_card_user] WHERE user_id = @userId;
GO
