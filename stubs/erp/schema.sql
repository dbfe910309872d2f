-- Stand-in for the store's ERP database (another product's, not shipped here): a small schema in
-- MariaDB's dialect that the SQL texts in stubs/server/sysconfig.json write to. It makes the
-- database erp_store and the user the program's sysconfig.json logs in with.
CREATE DATABASE IF NOT EXISTS erp_store DEFAULT CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'storemanager'@'localhost' IDENTIFIED BY 'storemanager';
CREATE USER IF NOT EXISTS 'storemanager'@'127.0.0.1' IDENTIFIED BY 'storemanager';
GRANT ALL ON erp_store.* TO 'storemanager'@'localhost';
GRANT ALL ON erp_store.* TO 'storemanager'@'127.0.0.1';
USE erp_store;

-- 商品资料
CREATE TABLE IF NOT EXISTS bsgoods (
  GoodsItemID INT PRIMARY KEY,
  GoodsName VARCHAR(100) NOT NULL,
  Spec VARCHAR(50),
  Unit VARCHAR(20),
  Factory VARCHAR(100),
  Price DECIMAL(12,2) NOT NULL DEFAULT 0,
  Stock DECIMAL(12,2) NOT NULL DEFAULT 0
) ENGINE=InnoDB;

-- 销售核对 (程序按此表找出正式使用的数据库)
CREATE TABLE IF NOT EXISTS SalShtChk (
  SalShtID INT AUTO_INCREMENT PRIMARY KEY,
  SDate DATETIME NOT NULL
) ENGINE=InnoDB;

-- 采购计划
CREATE TABLE IF NOT EXISTS pchplan (
  PlanNo VARCHAR(20) PRIMARY KEY,
  OrderId INT NOT NULL,
  ProviderCode VARCHAR(20) NOT NULL,
  Cost DECIMAL(12,2) NOT NULL,
  PlanDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB;
CREATE TABLE IF NOT EXISTS pchplan_item (
  PlanNo VARCHAR(20) NOT NULL,
  GoodsItemID INT NOT NULL,
  Qty DECIMAL(12,2) NOT NULL,
  Price DECIMAL(12,2) NOT NULL,
  PRIMARY KEY (PlanNo, GoodsItemID)
) ENGINE=InnoDB;

-- 采购记录
CREATE TABLE IF NOT EXISTS pchord (
  OrdNo VARCHAR(20) PRIMARY KEY,
  OrderId INT NOT NULL,
  ProviderCode VARCHAR(20) NOT NULL,
  Cost DECIMAL(12,2) NOT NULL
) ENGINE=InnoDB;
CREATE TABLE IF NOT EXISTS pchord_item (
  OrdNo VARCHAR(20) NOT NULL,
  GoodsItemID INT NOT NULL,
  Qty DECIMAL(12,2) NOT NULL,
  Price DECIMAL(12,2) NOT NULL,
  PRIMARY KEY (OrdNo, GoodsItemID)
) ENGINE=InnoDB;

-- 收货管理
CREATE TABLE IF NOT EXISTS pchtrans (
  OrderId INT PRIMARY KEY,
  ProviderCode VARCHAR(20) NOT NULL,
  Cost DECIMAL(12,2) NOT NULL,
  TransDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB;
CREATE TABLE IF NOT EXISTS pchtrans_item (
  OrderId INT NOT NULL,
  GoodsItemID INT NOT NULL,
  Qty DECIMAL(12,2) NOT NULL,
  Price DECIMAL(12,2) NOT NULL,
  BatchNo VARCHAR(30) NOT NULL,
  PRIMARY KEY (OrderId, GoodsItemID)
) ENGINE=InnoDB;

-- 验收管理
CREATE TABLE IF NOT EXISTS pchcheck (
  OrderId INT PRIMARY KEY,
  ProviderCode VARCHAR(20) NOT NULL,
  CheckDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB;
CREATE TABLE IF NOT EXISTS pchcheck_item (
  OrderId INT NOT NULL,
  GoodsItemID INT NOT NULL,
  Qty DECIMAL(12,2) NOT NULL,
  PRIMARY KEY (OrderId, GoodsItemID)
) ENGINE=InnoDB;

INSERT IGNORE INTO bsgoods (GoodsItemID, GoodsName, Spec, Unit, Factory, Price) VALUES
  (100001, '阿莫西林胶囊', '0.25g*24粒', '盒', '华北制药', 12.50),
  (100002, '布洛芬缓释胶囊', '0.3g*20粒', '盒', '中美史克', 18.00);
